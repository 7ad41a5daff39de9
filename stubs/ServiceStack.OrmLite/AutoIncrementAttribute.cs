// Stand-in for ServiceStack.Interfaces (ServiceStack.DataAnnotations): marks the auto-increment Id.
using System;

namespace ServiceStack.DataAnnotations
{
    [AttributeUsage(AttributeTargets.Property)]
    public class AutoIncrementAttribute : Attribute
    {
    }
}
