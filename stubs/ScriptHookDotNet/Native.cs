// Stand-in for HazardX's .NET ScriptHook (GTA.Native namespace): Function, Parameter, Pointer.
// Not the real API; written from Liberty Hand's calls only. Every native name is answered by
// Natives.cs from the host's world; an unknown name throws.
using System;

namespace GTA.Native
{
    public sealed class Parameter
    {
        internal readonly object Value;
        public Parameter(int value) { Value = value; }
        public Parameter(float value) { Value = value; }
        public Parameter(bool value) { Value = value; }
        internal Parameter(object value) { Value = value; }

        public static implicit operator Parameter(int value) { return new Parameter(value); }
        public static implicit operator Parameter(float value) { return new Parameter(value); }
        public static implicit operator Parameter(bool value) { return new Parameter(value); }
        public static implicit operator Parameter(string value) { return new Parameter((object)value); }
        public static implicit operator Parameter(Pointer value) { return new Parameter((object)value); }
        public static implicit operator Parameter(Ped value) { return new Parameter((object)value); }

        internal int AsInt()
        {
            if (Value is int) return (int)Value;
            GTA.@base.iHandleObject handle = Value as GTA.@base.iHandleObject;
            if (handle != null) return handle.Handle;
            throw new ArgumentException("parameter is not an int or handle: " + Value);
        }
        internal float AsFloat() { return Value is int ? (int)Value : Convert.ToSingle(Value); }
        internal bool AsBool() { return Value is bool ? (bool)Value : AsInt() != 0; }
        internal string AsString() { return Value as string ?? Convert.ToString(Value); }
        internal Pointer AsPointer()
        {
            Pointer pointer = Value as Pointer;
            if (pointer == null) throw new ArgumentException("parameter is not a Pointer");
            return pointer;
        }
    }

    /// <summary>A value a native writes; typed int, float or Vector3.</summary>
    public sealed class Pointer : IDisposable
    {
        readonly Type _type;
        object _value;
        public Pointer(Type type)
        {
            if (type != typeof(int) && type != typeof(float) && type != typeof(Vector3))
                throw new ArgumentException("unsupported pointer type " + type);
            _type = type;
            _value = Activator.CreateInstance(type);
        }
        public object Value { get { return _value; } }
        internal void Set(object value)
        {
            if (_type == typeof(Vector3)) _value = (Vector3)value;
            else _value = Convert.ChangeType(value, _type);
        }
        public void Dispose() { }
        public static explicit operator int(Pointer pointer) { return Convert.ToInt32(pointer._value); }
        public static explicit operator float(Pointer pointer) { return Convert.ToSingle(pointer._value); }
        public static explicit operator Vector3(Pointer pointer) { return (Vector3)pointer._value; }
    }

    public static class Function
    {
        public static void Call(string name, params Parameter[] arguments)
        {
            Natives.Invoke(name, arguments ?? new Parameter[0]);
        }

        public static T Call<T>(string name, params Parameter[] arguments)
        {
            object result = Natives.Invoke(name, arguments ?? new Parameter[0]);
            if (result == null) return default(T);
            return (T)Convert.ChangeType(result, typeof(T));
        }
    }
}
