using System;

namespace SelsaTix.GraphLib.Attributes
{
    /// <summary>
    /// Describes a shape class for a shape catalogue. Nothing reads the description back, so the
    /// arguments are not kept.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class SelsaTixGraphShapeAttribute : Attribute
    {
        public SelsaTixGraphShapeAttribute(string name, string key, string category, string typeName, string description)
        {
        }
    }
}
