using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

using Unity.Interception.InterceptionBehaviors;
using Unity.Interception.Interceptors.TypeInterceptors.VirtualMethodInterception;
using Unity.Interception.PolicyInjection.Pipeline;

namespace Ixtelin.GameScannerCommon
{
    /// <summary>
    /// Ensure that each service call has an established connection, we need to 
    /// check first before invoking any call since there's a chance that the connection dropped somewhere along the way.
    /// </summary>
    public class EnsureServiceConnectionInterceptionBehavior : IInterceptionBehavior
    {
        #region fields
        /// <summary>
        /// The same name is used both to start the service and to ask whether it is installed.
        /// </summary>
        private readonly string serviceName;

        /// <summary>
        /// This counts consecutive failed connects for this behavior instance across all calls. Any
        /// successful or already-live connection resets it to zero.
        /// </summary>
        private int restartServiceCount = 0;

        /// <summary>
        /// The count is raised before this limit is compared, so restart attempts happen only for
        /// counts 1 to 4. From the fifth failure on, no restart is tried and the call goes on to
        /// the target without a connection.
        /// </summary>
        private static readonly int MaxRestartServiceCount = 5;
        #endregion fields

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="serviceName">Name of the service to connect to.</param>
        public EnsureServiceConnectionInterceptionBehavior(string serviceName)
        {
            this.serviceName = serviceName;
        }

        /// <summary>
        /// This is always true so that Unity runs the behavior for every intercepted call. The
        /// attribute check inside Invoke decides whether anything is done.
        /// </summary>
        public bool WillExecute
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// No extra interfaces are added to the proxy.
        /// </summary>
        public IEnumerable<Type> GetRequiredInterfaces()
        {
            return Type.EmptyTypes;
        }

        /// <summary>
        /// Ensure that the service has established connection with the client if we need to call
        /// external service functions.
        /// </summary>
        /// <param name="input">The current method invocation.</param>
        /// <param name="getNext">The delegate to use to get the next chained behavior, which could be user provided behavior sets.</param>
        public IMethodReturn Invoke(IMethodInvocation input, GetNextInterceptionBehaviorDelegate getNext)
        {
            // Inherited attributes count too, so an override keeps the requirement of its base
            // method.
            var requireConnectionAttributes = input.MethodBase.GetCustomAttributes(typeof(RequireConnectionAttribute), true);
            // This stays null for methods without the attribute, which then run without taking the
            // read lock.
            var readWriteLock = default(System.Threading.ReaderWriterLockSlim);
            var requireConnectionAttribute = default(RequireConnectionAttribute);

            // validate only those that have the RequireConnectionAttribute inside it's definition.
            if (requireConnectionAttributes.Length > 0)
            {
                requireConnectionAttribute = requireConnectionAttributes[0] as RequireConnectionAttribute;
                // Only service clients can be checked. Any other target with the attribute gets a
                // TargetException result and is never called.
                var serviceClient = input.Target as IServiceClient;
                if (serviceClient != null)
                {
                    readWriteLock = serviceClient.ServiceLock;
                    if (!serviceClient.IsConnected())
                    {
                        // Reestablish a new connection.
                        Task<bool> connectTask = serviceClient.ConnectToServiceAsync();
                        // This blocks the calling thread until the connect finishes. A faulted
                        // task throws AggregateException here, and it is not caught in this
                        // method.
                        connectTask.Wait();
                        var isConnected = connectTask.Result;

                        // We need to get the method definition to see if we have a return type.
                        var method = input.MethodBase as MethodInfo;

                        // If connection fail, we need to restart the service and find out what the reason is.
                        if (!isConnected)
                        {
                            // Incr the count.
                            this.restartServiceCount++;

                            // If we have try more than 5 times, it's probably due to a missing service or the service
                            // is unable to start latest,which means that we probably can't retry any further.
                            if (this.restartServiceCount < EnsureServiceConnectionInterceptionBehavior.MaxRestartServiceCount)
                            {
                                // Attempt to start the service, which may or may not be installed.
                                if (serviceClient.ServicesHelper.StartService(this.serviceName))
                                {
                                    // A reconnect is attempted only after the start succeeded. If
                                    // this retry fails, the call never reaches the target.
                                    connectTask = serviceClient.ConnectToServiceAsync();
                                    connectTask.Wait();

                                    // Finally retry
                                    if (!connectTask.Result)
                                    {
                                        // Non-void methods get the attribute's unreachable default
                                        // instead of an exception, with the original arguments
                                        // returned as outputs.
                                        if (method != null && method.ReturnType != typeof(void))
                                        {
                                            object defaultResultIfConnectFail = null;
                                            if (requireConnectionAttribute != null)
                                            {
                                                defaultResultIfConnectFail = requireConnectionAttribute.ServiceNotReachableDefaultValue;
                                            }

                                            return new VirtualMethodReturn(input, defaultResultIfConnectFail, input.Inputs.Cast<object>().ToArray());
                                        }

                                        // Void methods receive the failure as an exception result.
                                        return new VirtualMethodReturn(input, new Exception("Failed to connect to the server"));
                                    }
                                }
                                else
                                {
                                    // Service failed to start, probably due to insufficient authorization or the service does not exist,
                                    // in this case just terminate whatever that has failed and return an exception.
                                    if (method != null && method.ReturnType != typeof(void))
                                    {
                                        // This tells a stopped but installed service apart from a
                                        // missing one, which decides which default value the
                                        // caller sees.
                                        var isServiceInstalled = serviceClient.ServicesHelper.IsServiceInstalled(this.serviceName);

                                        // Check if the client is actually hooked with the server.
                                        object defaultResultIfConnectFail = null;
                                        if (requireConnectionAttribute != null)
                                        {
                                            defaultResultIfConnectFail = isServiceInstalled ? requireConnectionAttribute.ServiceNotReachableDefaultValue : requireConnectionAttribute.ServiceNotInstalledDefaultValue;
                                        }

                                        return new VirtualMethodReturn(input, defaultResultIfConnectFail, input.Inputs.Cast<object>().ToArray());
                                    }

                                    return new VirtualMethodReturn(input, new Exception("Failed to connect to the server"));
                                }
                            }
                        }
                        else
                        {
                            // A successful reconnect ends the run of failures.
                            this.restartServiceCount = 0;
                        }
                    }
                    else
                    {
                        // An already-live connection also ends the run of failures.
                        this.restartServiceCount = 0;
                    }
                }
                else
                {
                    return new VirtualMethodReturn(input, new TargetException("The target is not of type IServiceClient"));
                }
            }

            var lockAquired = false;
            IMethodReturn result;

            try
            {
                if (readWriteLock != null)
                {
                    // If the read lock is not taken within 1000 ms, the call is not made and a
                    // TimeoutException result is returned. The finally block releases only a lock
                    // that is actually held.
                    lockAquired = readWriteLock.TryEnterReadLock(1000);

                    if (lockAquired)
                    {
                        // Invoke the next interceptor, which could be a UserBehavior or the actual invocation if non exist.
                        result = getNext()(input, getNext);
                    }
                    else
                    {
                        result = new VirtualMethodReturn(input, new TimeoutException("Timed out waiting for the service lock"));
                    }
                }
                else
                {
                    // Invoke the next interceptor, which could be a UserBehavior or the actual invocation if non exist.
                    result = getNext()(input, getNext);
                }
            }
            finally
            {
                // IsReadLockHeld keeps ExitReadLock from throwing when the try-enter timed out.
                if (readWriteLock != null && lockAquired && readWriteLock.IsReadLockHeld)
                {
                    readWriteLock.ExitReadLock();
                }
            }

            // We need to check if the call timedout, if so we need to invoke the default return if any.
            if (result != null && result.Exception != null && result.Exception.GetType() == typeof(TimeoutException))
            {
                // Only the exact TimeoutException type is matched; derived exception types pass
                // through unchanged.
                if (requireConnectionAttribute != null)
                {
                    // If there's no default time out value, we need to throw a TimeoutException again
                    var method = input.MethodBase as MethodInfo;
                    if (method != null && method.ReturnType != typeof(void))
                    {
                        // For non-void methods, a timeout becomes the attribute's timed-out
                        // default and the exception is cleared. Void methods keep the exception.
                        result.ReturnValue = requireConnectionAttribute.TimedOutDefaultValue;
                        result.Exception = null;
                    }                    
                }
            }

            return result;
        }
    }
}
