/*
 * Unity interception behavior that reports calls to a logging method on the intercepted object
 * itself. Invoke looks up loggerMethodName on the target's runtime type with bindingFlags and
 * calls it by reflection with one string argument. It calls it once before the call with the
 * method name and inputs, then after the call with any exception message, and last with "Done: "
 * plus the same text. The logging method must therefore take exactly one string parameter.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Reflection;
using Unity.Interception.PolicyInjection.Pipeline;
using Unity.Interception.InterceptionBehaviors;
using System.Collections;
using log4net;
using log4net.Layout;

namespace Ixtelin.GameScannerCommon
{
    public class LogMethodCallInterceptionBehavior : IInterceptionBehavior
    {
        private readonly BindingFlags bindingFlags;
        private readonly bool verboseLogging;
        private readonly string loggerMethodName;

        public LogMethodCallInterceptionBehavior(string loggerMethodName, BindingFlags bindingFlags, bool verboseLogging)
        {
            this.loggerMethodName = loggerMethodName;
            this.bindingFlags = bindingFlags;
            this.verboseLogging = verboseLogging;
        }

        public bool WillExecute
        {
            get { return true; }
        }

        public IEnumerable<Type> GetRequiredInterfaces()
        {
            return Type.EmptyTypes;
        }

        public IMethodReturn Invoke(
          IMethodInvocation input, GetNextInterceptionBehaviorDelegate getNext)
        {
            // If no method matches, the ArgumentException below is thrown before the intercepted
            // method runs, so every call through this behavior on that target fails.
            MethodInfo methodInfo = input.Target.GetType().GetMethod(loggerMethodName, bindingFlags);
            StringBuilder message = null;
            // Accessors, operators and methods with SkipAutomatedLogAttribute get no log calls at
            // all.
            bool skipBaseOnNames = input.MethodBase.IsSpecialName;
            if (methodInfo != null)
            {
                if (skipBaseOnNames == false) 
                {
                    try
                    { 
                        object[] attributes = input.MethodBase.GetCustomAttributes(typeof(SkipAutomatedLogAttribute), true);
                        if (attributes.Length > 0)
                            skipBaseOnNames = attributes[0] is SkipAutomatedLogAttribute;
                    }
                    catch (Exception) {} // just avoid error when trying to get attribute
                }                
                if (!skipBaseOnNames) 
                {
                    message = new StringBuilder();
                    message.Append($"Invoking method on {input.Target}: \"{input.MethodBase.Name}\"");

                    // For inputs a = 1 and b = "x" this builds: Invoking method on T: "Foo" with
                    // inputs: "a: 1", "b: x". A collection input instead adds one line per
                    // element.
                    for (int i = 0; i < input.Inputs.Count; i++)
                    {
                        if (i == 0)
                        {
                            message.Append(" with inputs: ");
                        }
                        else
                        {
                            message.Append(", ");
                        }

                        string name = input.Inputs.GetParameterInfo(i).Name;
                        object value = input.Inputs[i];

                        ICollection iCollection = value as ICollection;

                        if (iCollection != null)
                        {
                            message.AppendLine($"\"{name} ({iCollection.Count}): {value}\"");
                            foreach (object o in iCollection)
                            {
                                message.AppendLine($"CollectionValue: {o}");
                            }
                        }
                        else
                        {
                            message.Append($"\"{name}: {value}\"");
                        }
                    }

                    if (verboseLogging)
                    {
                        // The stack trace is taken here, before the intercepted method runs.
                        message.AppendLine($"\nStackTrace: {Environment.StackTrace}\n");
                    }

                    methodInfo.Invoke(input.Target, new object[]{message.ToString()});
                }
                else 
                {
                    // Clearing methodInfo is what suppresses both log calls after the intercepted
                    // method returns.
                    methodInfo = null;
                }
            }
            else
            {
                throw new ArgumentException($"MethodName \"{loggerMethodName}\" not found in the target \"{input.Target}\"");
            }

            IMethodReturn result = getNext()(input, getNext);
            if (methodInfo != null)
            {
                // An exception carried in result is logged before the Done entry; the result
                // itself is returned unchanged.
                if (result != null && result.Exception != null && skipBaseOnNames == false)
                {
                    methodInfo.Invoke(input.Target, new object[]{$"Exception: {result.Exception.Message}"});
                }
                // The Done entry repeats the whole opening text, including the stack trace when
                // verbose.
                methodInfo.Invoke(input.Target, new object[] {"Done: " + message?.ToString() });
            }

            return result;
        }
    }
}
