/*
 * Unity interception behavior that writes one debug entry per intercepted call to its own log4net
 * rolling file. The constructor builds a separate named repository and logger. Invoke collects the
 * method name, target, inputs, return value and outputs into one StringBuilder around the call to
 * the next behavior, and writes it only after that call returns. Property accessors, operators and
 * methods marked with SkipAutomatedLogAttribute pass through without building a message.
 */
using Unity.Interception.InterceptionBehaviors;
using Unity.Interception.PolicyInjection.Pipeline;

using log4net;
using log4net.Layout;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Reflection;

namespace Ixtelin.GameScannerCommon
{
    public class LogApiCallInterceptionBehavior : IInterceptionBehavior
    {
        private ILog logger;

        public LogApiCallInterceptionBehavior(string loggerFilePath, string loggerName)
        {
            SetupLogger(loggerFilePath, loggerName);
        }

        public bool WillExecute
        {
            get { return true; }
        }

        public IEnumerable<Type> GetRequiredInterfaces()
        {
            return Type.EmptyTypes;
        }

        public IMethodReturn Invoke(IMethodInvocation input, GetNextInterceptionBehaviorDelegate getNext)
        {
            StringBuilder message = null;
            // IsSpecialName is true for property and event accessors and for operator methods, so
            // those are never logged.
            bool skipBaseOnNames = input.MethodBase.IsSpecialName;
            if (!skipBaseOnNames) 
            {
                try 
                {
                    // GetCustomAttributes filters by type and includes inherited attributes, so
                    // any non-empty result means the attribute is present.
                    object[] attributes = input.MethodBase.GetCustomAttributes(typeof(SkipAutomatedLogAttribute), true);
                    if (attributes.Length > 0)
                        skipBaseOnNames = attributes[0] is SkipAutomatedLogAttribute;
                }
                catch (Exception) { } // just avoid error when trying to get attribute
            }
         
            // When the call is skipped, message stays null; every later use of it is guarded by
            // the same flag.
            if (!skipBaseOnNames) 
            {
                message = new StringBuilder();
                message.AppendLine(
                  $"Invoking \"{input.MethodBase.Name}\" on \"{input.Target}\"");
                message.AppendLine("Inputs:");
                try
                {
                    LogParameters(message, input.Inputs);
                }
                catch (Exception e)
                {
                    message.AppendLine($"Error getting input parameters: {e.Message}");
                }
            }
            
            IMethodReturn result = null;
            try
            {
                result = getNext()(input, getNext);

            }
            catch (Exception ex)
            {
                if (!skipBaseOnNames) 
                {
                    message.AppendLine($"Exception was thrown: {ex.Message}");
                }

                // throw; rethrows the same exception with its stack trace, so the Debug write
                // below is not reached for that call.
                throw;
            }
            if(!skipBaseOnNames) 
            {
                message.AppendLine($"Done invoking \"{input.MethodBase.Name}\" on \"{input.Target}\"");
                message.AppendLine("Return Value:");
                // A null result or null return value logs "None". This call picks the object
                // overload, while the Outputs below pick the parameter collection overload.
                LogParameters(message, result?.ReturnValue);
                if (result != null && result.Outputs.Count > 0)
                {
                    message.AppendLine("Outputs:");
                    LogParameters(message, result.Outputs);
                }
                logger?.Debug(message.ToString());
            }

            return result;
        }

        private void LogParameters(StringBuilder message, object returnValue)
        {
            if (returnValue == null)
            {
                message.AppendLine("None");
                return;
            }

            // A string is not an ICollection, so it prints as one value. For an int[] {1, 2} this
            // writes "(Count = 2): "System.Int32[]"" and then one CollectionValue line per
            // element.
            ICollection iCollection = returnValue as ICollection;

            if (iCollection != null)
            {
                message.AppendLine($"(Count = {iCollection.Count}): \"{returnValue}\"");
                foreach (object o in iCollection)
                {
                    message.AppendLine($"CollectionValue: \"{o}\"");
                }
            }
            else
            {
                message.AppendLine($"\"{returnValue}\"");
            }            
        }
        private void LogParameters(StringBuilder message, IParameterCollection parameterCollection)
        {
            if (parameterCollection == null || parameterCollection.Count == 0)
            {
                message.AppendLine("None");
                return;
            }

            for (int i = 0; i < parameterCollection.Count; i++)
            {
                string name = parameterCollection.GetParameterInfo(i).Name;
                object value = parameterCollection[i];

                ICollection iCollection = value as ICollection;

                if (iCollection != null)
                {
                    message.AppendLine($"\"{name}\" (Count = {iCollection.Count}): \"{value}\"");
                    foreach (object o in iCollection)
                    {
                        message.AppendLine($"CollectionValue: \"{o}\"");
                    }
                }
                else
                {
                    message.AppendLine($"\"{name}\": \"{value}\"");
                }
            }
        }

        private void SetupLogger(string loggerFilePath, string loggerName)
        {
            log4net.Repository.Hierarchy.Hierarchy hierarchy = (log4net.Repository.Hierarchy.Hierarchy)LogManager.CreateRepository(loggerName);

            PatternLayout patternLayout = new PatternLayout();
            // Each line is the date, thread, level padded to five characters, logger name, nested
            // context and message, then a newline.
            patternLayout.ConversionPattern = "%d [%t] %-5p %c [%x] - %m%n";
            patternLayout.ActivateOptions();

            log4net.Appender.RollingFileAppender roller = new log4net.Appender.RollingFileAppender();
            roller.File = loggerFilePath;
            roller.AppendToFile = true;
            // With size rolling at 5MB and 10 backups, at most eleven files exist: the live one at
            // loggerFilePath, kept fixed by StaticLogFileName, and ten rolled copies.
            roller.MaxSizeRollBackups = 10;
            roller.MaximumFileSize = "5MB";
            roller.RollingStyle = log4net.Appender.RollingFileAppender.RollingMode.Size;
            roller.StaticLogFileName = true;
            // MinimalLock opens the file only for each write, so other processes can use it
            // between entries.
            roller.LockingModel = new log4net.Appender.FileAppender.MinimalLock();
            roller.Layout = patternLayout;
            roller.ActivateOptions();
            hierarchy.Root.AddAppender(roller);

            hierarchy.Root.Level = log4net.Core.Level.Debug;
            hierarchy.Configured = true;

            // The logger is taken from the repository named loggerName, so its entries go to the
            // appender added above.
            logger = log4net.LogManager.GetLogger(loggerName, loggerName);
        }
    }
}
