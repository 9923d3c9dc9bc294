using System;

namespace Westwind.WebConnection
{
    /// <summary>
    /// Enumeration used to determine the way ObjectToString works.
    /// 
    /// Fields and Properties  - Loads all Fields and Properties
    /// Properties -- Loads just Properties for Serialization to Json or XML
    /// Fields -- Loads just Fields - no overloads for XmlSerialization
    /// </summary>
    public enum ObjectToStringTypes
    {
        /// <summary>
        /// Output Only Properties
        /// </summary>
        Properties = 0,
        /// <summary>
        /// Output Public instance Fields and Properties
        /// </summary>
        PropertiesAndFields = 1,
        /// <summary>
        /// Output only Fields (no overloads for XML Serialization)
        /// </summary>
        Fields = 2
    }
    

    /// <summary>
    /// Mode when using Post data.
    /// UrlEncoded -  Straight Post Variables
    /// MultiPart -  Multi-Part Forms
    /// Xml - POST XML document 
    /// Json - POST JSON string
    /// Raw - POST raw data
    /// </summary>
    public enum HttpPostMode
    {
        /// <summary>
        /// UrlEncoded form POST
        /// </summary>
        UrlEncoded = 1,
        /// <summary>
        /// Multi-Part content forms (file uploads)
        /// </summary>
        MultiPart = 2,
        /// <summary>
        /// Posting an XML document as the input data
        /// </summary>
        Xml = 99,
        /// <summary>
        /// Posting a JSON document as the input data
        /// </summary>
        Json = 3,
        /// <summary>
        /// Raw POST data (string, binary etc.)
        /// </summary>
        Raw = 4
    }

    /// <summary>
    /// Determines how GetWindowsVersion returns the data
    /// </summary>
    public enum WindowsVersionModes
    {
        /// <summary>
        /// Get a full version of the Windows version: Windows 7 SP 1
        /// </summary>
        Full = 0,
        /// <summary>
        /// Get just the Windows Version: 6.1
        /// </summary>
        VersionOnly = 1,
        /// <summary>
        /// Get just the Windows release: Windows 
        /// </summary>
        ReleaseOnly = 2
    }
}
