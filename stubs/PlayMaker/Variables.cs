// Stand-in for PlayMaker's FSM variables (HutongGames.PlayMaker.NamedVariable, FsmFloat ... FsmArray, FsmOwnerDefault).
using System;
using System.Linq;
using UnityEngine;

namespace HutongGames.PlayMaker
{
    public enum VariableType { Unknown = -1, Float, Int, Bool, GameObject, String, Vector2, Vector3, Color, Rect, Material, Texture, Quaternion, Object, Array, Enum }

    [Serializable]
    public abstract partial class NamedVariable
    {
        [SerializeField] string name = "";
        [SerializeField] bool useVariable;
        public string Name { get => name; set => name = value ?? ""; }
        public bool UseVariable { get => useVariable; set => useVariable = value; }
        public bool IsNone => useVariable && string.IsNullOrEmpty(name);
        public abstract object RawValue { get; set; }
        public abstract VariableType VariableType { get; }
        protected NamedVariable() { }
        protected NamedVariable(string name) { Name = name; if (!string.IsNullOrEmpty(name)) useVariable = true; }
        public virtual NamedVariable Clone() => (NamedVariable)MemberwiseClone();
        public override string ToString() => RawValue?.ToString() ?? "";
    }

    [Serializable]
    public partial class FsmFloat : NamedVariable
    {
        [SerializeField] float value;
        public float Value { get => value; set => this.value = value; }
        public FsmFloat() { }
        public FsmFloat(string name) : base(name) { }
        public FsmFloat(FsmFloat source) : base(source?.Name) { if (source != null) { UseVariable = source.UseVariable; value = source.value; } }
        public override object RawValue { get => value; set => this.value = Convert.ToSingle(value); }
        public override VariableType VariableType => VariableType.Float;
        public override string ToString() => value.ToString();
        public static implicit operator FsmFloat(float value) => new FsmFloat { Value = value };
    }

    [Serializable]
    public partial class FsmInt : NamedVariable
    {
        [SerializeField] int value;
        public int Value { get => value; set => this.value = value; }
        public FsmInt() { }
        public FsmInt(string name) : base(name) { }
        public FsmInt(FsmInt source) : base(source?.Name) { if (source != null) { UseVariable = source.UseVariable; value = source.value; } }
        public override object RawValue { get => value; set => this.value = Convert.ToInt32(value); }
        public override VariableType VariableType => VariableType.Int;
        public override string ToString() => value.ToString();
        public static implicit operator FsmInt(int value) => new FsmInt { Value = value };
    }

    [Serializable]
    public partial class FsmBool : NamedVariable
    {
        [SerializeField] bool value;
        public bool Value { get => value; set => this.value = value; }
        public FsmBool() { }
        public FsmBool(string name) : base(name) { }
        public FsmBool(FsmBool source) : base(source?.Name) { if (source != null) { UseVariable = source.UseVariable; value = source.value; } }
        public override object RawValue { get => value; set => this.value = Convert.ToBoolean(value); }
        public override VariableType VariableType => VariableType.Bool;
        public override string ToString() => value.ToString();
        public static implicit operator FsmBool(bool value) => new FsmBool { Value = value };
    }

    [Serializable]
    public partial class FsmString : NamedVariable
    {
        [SerializeField] string value = "";
        public string Value { get => value; set => this.value = value; }
        public FsmString() { }
        public FsmString(string name) : base(name) { }
        public FsmString(FsmString source) : base(source?.Name) { if (source != null) { UseVariable = source.UseVariable; value = source.value; } }
        public override object RawValue { get => value; set => this.value = value?.ToString(); }
        public override VariableType VariableType => VariableType.String;
        public override string ToString() => value ?? "";
        public static bool IsNullOrEmpty(FsmString fsmString) => fsmString == null || fsmString.IsNone || string.IsNullOrEmpty(fsmString.value);
        public static implicit operator FsmString(string value) => new FsmString { Value = value };
    }

    [Serializable]
    public partial class FsmVector2 : NamedVariable
    {
        [SerializeField] Vector2 value;
        public Vector2 Value { get => value; set => this.value = value; }
        public FsmVector2() { }
        public FsmVector2(string name) : base(name) { }
        public FsmVector2(FsmVector2 source) : base(source?.Name) { if (source != null) { UseVariable = source.UseVariable; value = source.value; } }
        public override object RawValue { get => value; set => this.value = (Vector2)value; }
        public override VariableType VariableType => VariableType.Vector2;
        public static implicit operator FsmVector2(Vector2 value) => new FsmVector2 { Value = value };
    }

    [Serializable]
    public partial class FsmVector3 : NamedVariable
    {
        [SerializeField] Vector3 value;
        public Vector3 Value { get => value; set => this.value = value; }
        public FsmVector3() { }
        public FsmVector3(string name) : base(name) { }
        public FsmVector3(FsmVector3 source) : base(source?.Name) { if (source != null) { UseVariable = source.UseVariable; value = source.value; } }
        public override object RawValue { get => value; set => this.value = (Vector3)value; }
        public override VariableType VariableType => VariableType.Vector3;
        public static implicit operator FsmVector3(Vector3 value) => new FsmVector3 { Value = value };
    }

    [Serializable]
    public partial class FsmGameObject : NamedVariable
    {
        [SerializeField] GameObject value;
        public GameObject Value { get => value; set => this.value = value; }
        public FsmGameObject() { }
        public FsmGameObject(string name) : base(name) { }
        public FsmGameObject(FsmGameObject source) : base(source?.Name) { if (source != null) { UseVariable = source.UseVariable; value = source.value; } }
        public override object RawValue { get => value; set => this.value = value as GameObject; }
        public override VariableType VariableType => VariableType.GameObject;
        public override string ToString() => value == null ? "None" : value.name;
        public static implicit operator FsmGameObject(GameObject value) => new FsmGameObject { Value = value };
    }

    [Serializable]
    public partial class FsmObject : NamedVariable
    {
        [SerializeField] UnityEngine.Object value;
        public UnityEngine.Object Value { get => value; set => this.value = value; }
        public FsmObject() { }
        public FsmObject(string name) : base(name) { }
        public FsmObject(FsmObject source) : base(source?.Name) { if (source != null) { UseVariable = source.UseVariable; value = source.value; } }
        public override object RawValue { get => value; set => this.value = value as UnityEngine.Object; }
        public override VariableType VariableType => VariableType.Object;
        public override string ToString() => value == null ? "None" : value.name;
        public static implicit operator FsmObject(UnityEngine.Object value) => new FsmObject { Value = value };
    }

    [Serializable]
    public partial class FsmArray : NamedVariable
    {
        [SerializeField] VariableType type = VariableType.Unknown;
        [SerializeField] object[] values = new object[0];
        public VariableType ElementType { get => type; set => type = value; }
        public object[] Values { get => values; set => values = value ?? new object[0]; }
        public int Length => values.Length;
        public FsmArray() { }
        public FsmArray(string name) : base(name) { }
        public FsmArray(FsmArray source) : base(source?.Name) { if (source != null) { UseVariable = source.UseVariable; type = source.type; values = (object[])source.values.Clone(); } }
        public override object RawValue { get => values; set => Values = value as object[]; }
        public override VariableType VariableType => VariableType.Array;
        public override NamedVariable Clone() => new FsmArray(this);
        public object Get(int index) => values[index];
        public void Set(int index, object value) => values[index] = value;
        public void Resize(int newLength) { if (newLength != values.Length) Array.Resize(ref values, Math.Max(0, newLength)); }
        public string[] stringValues { get => values.Select(v => v?.ToString()).ToArray(); set => values = value == null ? new object[0] : value.Cast<object>().ToArray(); }
        public override string ToString() => "Array[" + values.Length + "]";
    }

    public enum OwnerDefaultOption { UseOwner, SpecifyGameObject }

    [Serializable]
    public partial class FsmOwnerDefault
    {
        [SerializeField] OwnerDefaultOption ownerOption;
        [SerializeField] FsmGameObject gameObject = new FsmGameObject();
        public OwnerDefaultOption OwnerOption { get => ownerOption; set => ownerOption = value; }
        public FsmGameObject GameObject { get => gameObject; set => gameObject = value; }
        public FsmOwnerDefault() { }
        public FsmOwnerDefault(FsmOwnerDefault source) { if (source != null) { ownerOption = source.ownerOption; gameObject = source.gameObject == null ? null : new FsmGameObject(source.gameObject); } }
    }
}
