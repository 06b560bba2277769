using System;

namespace WebServiceCore.RestApi
{
    /// <summary>Documentation of a class or field of the REST API.</summary>
    [AttributeUsage(AttributeTargets.All)]
    public class RestApiDocAttribute : Attribute
    {
        public readonly string Description;
        public string Readme;
        public RestApiDocAttribute(string description) { Description = description; }
    }
}
