// Stand-in for PlayMaker's action attributes (HutongGames.PlayMaker.ActionCategory, Tooltip, UIHint, RequiredField ...); editor hints only.
using System;

namespace HutongGames.PlayMaker
{
    public enum ActionCategory { Animation, Character, Device, Game, GameObject, Logic, Physics, State, StateMachine, String, Time, Transform }
    public enum UIHint { None, Animation, Variable }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActionCategoryAttribute : Attribute
    {
        public string Category { get; }
        public ActionCategoryAttribute(string category) { Category = category; }
        public ActionCategoryAttribute(ActionCategory category) { Category = category.ToString(); }
    }
    [AttributeUsage(AttributeTargets.All)]
    public sealed class TooltipAttribute : Attribute
    {
        public string Text { get; }
        public TooltipAttribute(string text) { Text = text; }
    }
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class UIHintAttribute : Attribute
    {
        public UIHint Hint { get; }
        public UIHintAttribute(UIHint hint) { Hint = hint; }
    }
    [AttributeUsage(AttributeTargets.Field)] public sealed class RequiredFieldAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class CheckForComponentAttribute : Attribute
    {
        public Type Type0 { get; }
        public CheckForComponentAttribute(Type type0) { Type0 = type0; }
    }
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class ArrayEditorAttribute : Attribute
    {
        public VariableType VariableType { get; }
        public ArrayEditorAttribute(VariableType variableType) { VariableType = variableType; }
    }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class ActionTargetAttribute : Attribute
    {
        public Type ObjectType { get; }
        public string FieldName { get; }
        public bool AllowPrefabs { get; }
        public ActionTargetAttribute(Type objectType, string fieldName = "", bool allowPrefabs = false) { ObjectType = objectType; FieldName = fieldName; AllowPrefabs = allowPrefabs; }
    }
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class ActionSection : Attribute
    {
        public string Section { get; }
        public ActionSection(string section) { Section = section; }
    }
}

// Not in PlayMaker. The game's MonoBehaviours import both UnityEngine and HutongGames.PlayMaker and write [Tooltip]:
// both namespaces have a TooltipAttribute, so that name is ambiguous (CS0104). A global-namespace type is found before
// either import, so those files compile unchanged; like both originals it is only an inspector hint.
[AttributeUsage(AttributeTargets.All)]
public sealed class TooltipAttribute : Attribute
{
    public string Text { get; }
    public TooltipAttribute(string text) { Text = text; }
}
