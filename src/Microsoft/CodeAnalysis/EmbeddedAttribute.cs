namespace Microsoft.CodeAnalysis
{
    using System;
    /// <summary>
    /// Embedded Attributes are required for certain analytic features
    /// </summary>
    sealed class EmbeddedAttribute : System.Attribute
    {
    }
}
