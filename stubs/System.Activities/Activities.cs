// A plain stand-in for the Windows Workflow Foundation runtime (System.Activities), which neither
// .NET 10 nor Mono has. It holds only what the project's workflow activities use, and the host's
// side, WorkflowInvoker, with which the CRM stand-in runs a CodeActivity.
using System.Collections.Generic;
using System.Reflection;

namespace System.Activities
{
    public abstract class CodeActivity
    {
        protected abstract void Execute(CodeActivityContext context);

        internal void Run(CodeActivityContext context)
        {
            Execute(context);
        }
    }

    public sealed class CodeActivityContext
    {
        private readonly IEnumerable<object> _extensions;

        internal CodeActivityContext(IEnumerable<object> extensions)
        {
            _extensions = extensions;
        }

        /// <summary>
        /// The first extension added by the host that is a T, else default(T).
        /// </summary>
        public T GetExtension<T>() where T : class
        {
            foreach (var extension in _extensions)
                if (extension is T found)
                    return found;
            return default(T);
        }
    }

    public sealed class InArgument<T>
    {
        private readonly T _value;

        public InArgument(T value)
        {
            _value = value;
        }

        public T Get(CodeActivityContext context)
        {
            return _value;
        }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class RequiredArgumentAttribute : Attribute
    {
    }

    /// <summary>
    /// Runs one CodeActivity: each InArgument property is set from the inputs by name (one not
    /// given gets default(T)), a [RequiredArgument] one that is not given is refused, then
    /// Execute is called with the extensions that the host added.
    /// </summary>
    public sealed class WorkflowInvoker
    {
        private readonly CodeActivity _workflow;

        public WorkflowInvoker(CodeActivity workflow)
        {
            _workflow = workflow;
        }

        public ICollection<object> Extensions { get; } = new List<object>();

        public void Invoke(IDictionary<string, object> inputs)
        {
            foreach (var property in _workflow.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                var type = property.PropertyType;
                if (!type.IsGenericType || type.GetGenericTypeDefinition() != typeof(InArgument<>))
                    continue;

                object value;
                if (inputs == null || !inputs.TryGetValue(property.Name, out value))
                {
                    if (property.IsDefined(typeof(RequiredArgumentAttribute)))
                        throw new ArgumentException($"Value for the required argument '{property.Name}' was not supplied.", property.Name);
                    var argumentType = type.GetGenericArguments()[0];
                    value = argumentType.IsValueType ? Activator.CreateInstance(argumentType) : null;
                }
                property.SetValue(_workflow, Activator.CreateInstance(type, value));
            }

            _workflow.Run(new CodeActivityContext(Extensions));
        }
    }
}
