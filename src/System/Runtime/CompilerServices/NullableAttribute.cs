namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Nullable attributes are automatically added when using the nuallble annotation.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Interface | AttributeTargets.Delegate, AllowMultiple = false, Inherited = false)]
    sealed partial class NullableContextAttribute : Attribute
    {
        /// <summary>
        /// Flag is not declared here, so another part of this partial class must supply it.
        /// </summary>
        public NullableContextAttribute(byte flag) => this.Flag = flag;
    }

    /// <summary>
    /// Nullable attributes are automatically added when using the nuallble annotation.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event | AttributeTargets.Parameter | AttributeTargets.ReturnValue | AttributeTargets.GenericParameter, AllowMultiple = false, Inherited = false)]
    sealed partial class NullableAttribute : Attribute
    {
        /// <summary>
        /// A single flag is stored as a one-element array, so both constructors keep NullableFlags
        /// in the same form.
        /// </summary>
        public NullableAttribute(byte flag) => this.NullableFlags = new byte[] { flag };
        public NullableAttribute(byte[] flags) => this.NullableFlags = flags;
    }
}
