namespace Microsoft.CodeAnalysis
{
    using System;
    /// <summary>
    /// Embedded Attributes are required for certain anaylstic features
    /// </summary>
    sealed class EmbeddedAttribute : System.Attribute
    {
    }
}
