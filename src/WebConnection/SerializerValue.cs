using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Westwind.WebConnection
{
    /// <summary>
    /// A named value read from JSON or XML, with the host type code of its value
    /// ("X" for null).
    /// </summary>
    [ComVisible(true)]
    public class SerializerValue
    {
        public string Name { get; set; }

        public object Value { get; set; }

        public string Type { get; set; }
    }

    /// <summary>
    /// An object: its members in source order.
    /// </summary>
    [ComVisible(true)]
    public class SerializerObjects : SerializerValue
    {
        public List<SerializerValue> Members { get; } = new List<SerializerValue>();
    }

    /// <summary>
    /// An array: its values in source order.
    /// </summary>
    [ComVisible(true)]
    public class SerializerArray : SerializerValue
    {
        public List<SerializerValue> Values { get; } = new List<SerializerValue>();
    }
}
