// Stand-in for the Revit API (host program): its exceptions and the command attributes.
namespace Autodesk.Revit.Exceptions
{
    public class ApplicationException : System.ApplicationException
    {
        public ApplicationException(string message) : base(message) { }
    }

    public class ArgumentException : ApplicationException
    {
        public ArgumentException(string message) : base(message) { }
    }

    public class ArgumentsInconsistentException : ArgumentException
    {
        public ArgumentsInconsistentException(string message) : base(message) { }
    }

    public class InvalidOperationException : ApplicationException
    {
        public InvalidOperationException(string message) : base(message) { }
    }

    public class InternalException : ApplicationException
    {
        public InternalException(string message) : base(message) { }
    }
}

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode
    {
        Manual = 1
    }

    [System.AttributeUsage(System.AttributeTargets.Class)]
    public class TransactionAttribute : System.Attribute
    {
        /// <summary>
        /// The mode argument is dropped in this stub, whereas Revit's attribute keeps it in its
        /// Mode property.
        /// </summary>
        public TransactionAttribute(TransactionMode mode)
        {
        }
    }
}
