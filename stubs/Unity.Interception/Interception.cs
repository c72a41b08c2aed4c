// Stand-in for the Unity.Interception package, which no registry serves here: only the types and
// members that the project's *InterceptionBehavior.cs files use. Nothing in the program registers
// these behaviours; the stand-in lets them compile and run when a caller drives them by hand.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace Unity.Interception.PolicyInjection.Pipeline
{
    /// <summary>The arguments of an intercepted call, by position.</summary>
    public interface IParameterCollection : IEnumerable
    {
        int Count { get; }

        object this[int index] { get; }

        ParameterInfo GetParameterInfo(int index);
    }

    /// <summary>One intercepted call.</summary>
    public interface IMethodInvocation
    {
        IParameterCollection Inputs { get; }

        MethodBase MethodBase { get; }

        object Target { get; }
    }

    /// <summary>What an intercepted call returned or threw.</summary>
    public interface IMethodReturn
    {
        IParameterCollection Outputs { get; }

        object ReturnValue { get; set; }

        Exception Exception { get; set; }
    }

    /// <summary>The arguments of a call, paired with the parameters of its method.</summary>
    public class ParameterCollection : IParameterCollection
    {
        private readonly object[] arguments;
        private readonly ParameterInfo[] parameters;

        public ParameterCollection(object[] arguments, ParameterInfo[] parameters)
        {
            this.arguments = arguments ?? new object[0];
            this.parameters = parameters ?? new ParameterInfo[0];
        }

        public int Count => arguments.Length;

        public object this[int index] => arguments[index];

        public ParameterInfo GetParameterInfo(int index) => parameters[index];

        public IEnumerator GetEnumerator() => arguments.GetEnumerator();
    }
}

namespace Unity.Interception.InterceptionBehaviors
{
    using Unity.Interception.PolicyInjection.Pipeline;

    public delegate IMethodReturn InvokeInterceptionBehaviorDelegate(IMethodInvocation input, GetNextInterceptionBehaviorDelegate getNext);

    public delegate InvokeInterceptionBehaviorDelegate GetNextInterceptionBehaviorDelegate();

    /// <summary>A behaviour in the chain around an intercepted call.</summary>
    public interface IInterceptionBehavior
    {
        bool WillExecute { get; }

        IEnumerable<Type> GetRequiredInterfaces();

        IMethodReturn Invoke(IMethodInvocation input, GetNextInterceptionBehaviorDelegate getNext);
    }
}

namespace Unity.Interception.Interceptors.TypeInterceptors.VirtualMethodInterception
{
    using Unity.Interception.PolicyInjection.Pipeline;

    /// <summary>The result of a call made through a virtual method interceptor.</summary>
    public class VirtualMethodReturn : IMethodReturn
    {
        public VirtualMethodReturn(IMethodInvocation originalInvocation, object returnValue, object[] arguments)
        {
            ReturnValue = returnValue;
            Outputs = new ParameterCollection(arguments, originalInvocation?.MethodBase?.GetParameters());
        }

        public VirtualMethodReturn(IMethodInvocation originalInvocation, Exception exception)
        {
            Exception = exception;
            Outputs = new ParameterCollection(null, null);
        }

        public IParameterCollection Outputs { get; }

        public object ReturnValue { get; set; }

        public Exception Exception { get; set; }
    }
}
