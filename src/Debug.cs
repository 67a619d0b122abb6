/*
 * Stands in for UnityEngine.Debug in the global namespace with a same-named class whose members
 * forward to Unity's logger. Every method carries [Conditional("ENABLE_LOG")], so its calls are
 * left out of any build where the calling code does not define ENABLE_LOG. The two properties
 * always pass straight through. The drawing and break methods have empty bodies, so they do
 * nothing even with ENABLE_LOG defined.
 */
using System;
using System.Diagnostics;

using UnityEngine;
using Object = UnityEngine.Object;

public class Debug
{
	// 요약:
	//     Opens or closes developer console.
	public static bool developerConsoleVisible
	{
		get
		{
			return UnityEngine.Debug.developerConsoleVisible;
		}
		set
		{
			UnityEngine.Debug.developerConsoleVisible = value;
		}
	}

	// 요약:
	//     In the Build Settings dialog there is a check box called "Development Build".
	public static bool isDebugBuild
	{
		get
		{
			return UnityEngine.Debug.isDebugBuild;
		}
	}

	/// <summary>
	/// When ENABLE_LOG is undefined, a call to a method marked this way is dropped together with
	/// the evaluation of its arguments, so building log strings costs nothing in such builds.
	/// </summary>
	[Conditional("ENABLE_LOG")]
	public static void Break()
	{
	}

	[Conditional("ENABLE_LOG")]
	public static void ClearDeveloperConsole()
	{
	}

	[Conditional("ENABLE_LOG")]
	public static void DebugBreak()
	{
	}

	[Conditional("ENABLE_LOG")]
	public static void DrawLine(Vector3 start, Vector3 end)
	{
	}

	[Conditional("ENABLE_LOG")]
	public static void DrawLine(Vector3 start, Vector3 end, Color color)
	{
	}

	[Conditional("ENABLE_LOG")]
	public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration)
	{
	}

	[Conditional("ENABLE_LOG")]
	public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration, bool depthTest)
	{
	}

	[Conditional("ENABLE_LOG")]
	public static void DrawRay(Vector3 start, Vector3 dir)
	{
	}

	[Conditional("ENABLE_LOG")]
	public static void DrawRay(Vector3 start, Vector3 dir, Color color)
	{
	}

	[Conditional("ENABLE_LOG")]
	public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration)
	{
	}

	[Conditional("ENABLE_LOG")]
	public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration, bool depthTest)
	{
	}

	[Conditional("ENABLE_LOG")]
	public static void Log(object message)
	{
		UnityEngine.Debug.Log(message);
	}

	[Conditional("ENABLE_LOG")]
	public static void Log(object message, Object context)
	{
		UnityEngine.Debug.Log(message, context);
	}

	[Conditional("ENABLE_LOG")]
	public static void LogError(object message)
	{
		UnityEngine.Debug.LogError(message);
	}

	[Conditional("ENABLE_LOG")]
	public static void LogError(object message, Object context)
	{
		UnityEngine.Debug.LogError(message, context);
	}

	/// <summary>
	/// The exception object is handed to Unity's logger as is, so its own stack trace is kept
	/// instead of a preformatted message.
	/// </summary>
	[Conditional("ENABLE_LOG")]
	public static void LogException(Exception exception)
	{
		UnityEngine.Debug.LogException(exception);
	}

	[Conditional("ENABLE_LOG")]
	public static void LogException(Exception exception, Object context)
	{
		UnityEngine.Debug.LogException(exception, context);
	}

	[Conditional("ENABLE_LOG")]
	public static void LogWarning(object message)
	{
		UnityEngine.Debug.LogWarning(message);
	}

	[Conditional("ENABLE_LOG")]
	public static void LogWarning(object message, Object context)
	{
		UnityEngine.Debug.LogWarning(message, context);
	}

	/// <summary>
	/// args is passed through as the params array, so Unity's LogFormat fills the placeholders in
	/// format.
	/// </summary>
	[Conditional("ENABLE_LOG")]
	public static void LogFormat(string format, params object[] args)
	{
		UnityEngine.Debug.LogFormat(format, args);
	}
}
