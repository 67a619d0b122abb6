// Stand-in for PlayMaker's variable sets: HutongGames.PlayMaker.FsmVariables (find by name) and the global PlayMakerGlobals asset.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using HutongGames.PlayMaker;

namespace HutongGames.PlayMaker
{
    [Serializable]
    public partial class FsmVariables
    {
        [SerializeField] List<NamedVariable> variables = new List<NamedVariable>();

        public FsmVariables() { }
        public FsmVariables(FsmVariables source) { if (source != null) variables = source.variables.Select(v => v.Clone()).ToList(); }

        public static FsmVariables GlobalVariables => PlayMakerGlobals.Instance.Variables;

        // Code-facing set-up (scenes are not loaded here): adds the variable, replacing one of the same name and type.
        public T AddVariable<T>(T variable) where T : NamedVariable
        {
            variables.RemoveAll(v => v.Name == variable.Name && v.GetType() == variable.GetType());
            variables.Add(variable);
            return variable;
        }

        public NamedVariable GetVariable(string name) => variables.FirstOrDefault(v => v.Name == name);
        internal NamedVariable GetVariable(string name, Type type) => variables.FirstOrDefault(v => v.Name == name && type.IsInstanceOfType(v));

        T Find<T>(string name) where T : NamedVariable
        {
            foreach (NamedVariable v in variables) if (v is T t && v.Name == name) return t;
            return null;
        }
        T[] All<T>() where T : NamedVariable => variables.OfType<T>().ToArray();

        public FsmFloat[] FloatVariables => All<FsmFloat>();

        public FsmFloat FindFsmFloat(string name) => Find<FsmFloat>(name);
        public FsmInt FindFsmInt(string name) => Find<FsmInt>(name);
        public FsmBool FindFsmBool(string name) => Find<FsmBool>(name);
        public FsmString FindFsmString(string name) => Find<FsmString>(name);
        public FsmVector3 FindFsmVector3(string name) => Find<FsmVector3>(name);
        public FsmGameObject FindFsmGameObject(string name) => Find<FsmGameObject>(name);
        public FsmObject FindFsmObject(string name) => Find<FsmObject>(name);

        // As in PlayMaker, GetFsm* never returns null: a missing name gives a new, unlisted variable of that name.
        public FsmFloat GetFsmFloat(string name) => Find<FsmFloat>(name) ?? new FsmFloat(name);
        public FsmString GetFsmString(string name) => Find<FsmString>(name) ?? new FsmString(name);
        public FsmVector3 GetFsmVector3(string name) => Find<FsmVector3>(name) ?? new FsmVector3(name);
        public FsmGameObject GetFsmGameObject(string name) => Find<FsmGameObject>(name) ?? new FsmGameObject(name);
    }
}

public partial class PlayMakerGlobals : ScriptableObject
{
    static PlayMakerGlobals s_Instance;
    [SerializeField] FsmVariables variables = new FsmVariables();

    // One per run; Engine.Reset (which forgets every loose object) also forgets the globals.
    public static PlayMakerGlobals Instance
    {
        get
        {
            if (s_Instance == null || !s_Loose.Contains(s_Instance))
            {
                s_Instance = CreateInstance<PlayMakerGlobals>();
                s_Instance.name = "PlayMakerGlobals";
            }
            return s_Instance;
        }
    }
    public FsmVariables Variables { get => variables; set => variables = value ?? new FsmVariables(); }
}
