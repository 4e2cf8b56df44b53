// Stand-in for the StringInList editor attribute plug-in: it lists the strings an inspector field
// may choose from; at run time it is a marker that keeps the list.
using System;

[AttributeUsage(AttributeTargets.Field)]
public class StringInListAttribute : Attribute
{
    public string[] List { get; }

    public StringInListAttribute(params string[] list) { List = list; }
}
