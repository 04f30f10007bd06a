namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Nullable attributes are automatically added when using the nullable annotation.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Interface | AttributeTargets.Delegate, AllowMultiple = false, Inherited = false)]
    sealed partial class NullableContextAttribute : Attribute
    {
        public readonly byte Flag;

        /// <summary>
        /// Keeps the flag in Flag, declared above.
        /// </summary>
        public NullableContextAttribute(byte flag) => this.Flag = flag;
    }

    /// <summary>
    /// Nullable attributes are automatically added when using the nullable annotation.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event | AttributeTargets.Parameter | AttributeTargets.ReturnValue | AttributeTargets.GenericParameter, AllowMultiple = false, Inherited = false)]
    sealed partial class NullableAttribute : Attribute
    {
        public readonly byte[] NullableFlags;

        /// <summary>
        /// A single flag is stored as a one-element array, so both constructors keep NullableFlags
        /// in the same form.
        /// </summary>
        public NullableAttribute(byte flag) => this.NullableFlags = new byte[] { flag };
        public NullableAttribute(byte[] flags) => this.NullableFlags = flags;
    }
}
