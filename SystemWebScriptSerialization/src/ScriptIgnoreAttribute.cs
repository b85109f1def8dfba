/*
 * Marks a property or field the serializer skips both ways.
 */
using System;

namespace System.Web.Script.Serialization;

[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
public sealed class ScriptIgnoreAttribute : Attribute
{
    public bool ApplyToOverrides { get; set; }
}
