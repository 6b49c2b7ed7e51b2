/*
 * Marks a property as searchable, with an optional flag to skip it; at most one per property.
 */
using System;

namespace TelvoLia.Common.Attributes;

[AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
public class SearchableAttribute: Attribute
{
    public SearchableAttribute(bool skip = false)
    {
        Skip = skip;
    }
    
    public bool Skip { get; }
}
