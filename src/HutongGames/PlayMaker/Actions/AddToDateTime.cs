using System;
using System.Globalization;
using UnityEngine;

namespace HutongGames.PlayMaker.Actions
{
	[ActionCategory(ActionCategory.Time)]
	[Tooltip("Adds seconds to date and time and stores it in a string variable. An optional format string gives you a lot of control over the formatting (see online docs for format syntax).")]
	public class AddToDateTime : FsmStateAction
	{
		private readonly CultureInfo provider = CultureInfo.InvariantCulture;

		[RequiredField]
		[Tooltip("The time and date to add seconds to, following the format described in 'dateFormat'")]
		public FsmString startDate;

		[Tooltip("format string. E.g., MM/dd/yyyy HH:mm:ss")]
		public FsmString dateFormat;

		[RequiredField]
		[Tooltip("Integer seconds to add to date.")]
		public FsmInt add;

		[ActionSection("Result")]
		[UIHint(UIHint.Variable)]
		[Tooltip("Store result date and time as a string.")]
		public FsmString storeString;

		public override void Reset()
		{
			startDate = null;
			storeString = null;
			dateFormat = "MM/dd/yyyy HH:mm:ss";
			add = null;
		}
		
		public override void OnEnter()
		{
			// Parsing uses DateTime.ParseExact with dateFormat and the invariant provider, or without
			// a dateFormat DateTime.Parse with the current culture. An unparseable string throws FormatException.
			var uploadStart = string.IsNullOrEmpty(dateFormat.Value)
				? DateTime.Parse(startDate.Value)
				: DateTime.ParseExact(startDate.Value, dateFormat.Value, provider);
			// A negative add moves the time back. For example, 23:59:30 plus 45 gives 00:00:15 on
			// the next day.
			var uploadEnd = uploadStart.Add(TimeSpan.FromSeconds(add.Value));
			// dateFormat also shapes the output, formatted in the current culture; an invalid
			// format string throws FormatException.
			storeString.Value = uploadEnd.ToString(dateFormat.Value);
			Finish();
		}
	}
}
