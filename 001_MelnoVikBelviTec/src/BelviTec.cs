/*
 * Carries caller identity across WCF calls as a serializable ClientContext sent in a custom
 * message header. On the client side, ClientContextMessageInspector adds that header to each
 * outgoing request. It takes the context from MultiThreadedContextFactory, keyed by thread name,
 * when no operation is active, or from the current operation's extensions when one is. On the
 * service side it reads the header back, records it per thread name and attaches it to
 * OperationContext.Current, where ServerServicesConnector finds it to decide whether the caller
 * has a user id. The behavior classes install the inspector into client and dispatch runtimes.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Channels;
using System.ServiceModel.Configuration;
using System.Runtime.Serialization;
using System.ServiceModel.Description;
using System.Security.Principal;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace MelnoVik.BelviTec
{
    /// <summary>
    /// DataContract so the whole object can be serialized as the body of the outgoing header and
    /// read back on the receiving side.
    /// </summary>
    [DataContract]
    public class ClientContext : IExtension<OperationContext>
    {
        [DataMember]
        public string UserId { get; set; }
        [DataMember]
        public string Password { get; set; }
        [DataMember]
        public string SecurityGUID { get; set; }

        public ClientContext()
        {
        }

        /// <summary>
        /// Token-based identity: only SecurityGUID is set, so UserId stays null and
        /// IsCurrentUserValid will report false for such a context.
        /// </summary>
        public ClientContext(string securityGUID)
        {
            if (string.IsNullOrEmpty(securityGUID))
            {
                throw new ArgumentException("securityGUID is null");
            }
            SecurityGUID = securityGUID;
        }

        /// <summary>
        /// Credential-based identity; both values must be non-empty or an ArgumentException is
        /// thrown before any property is set.
        /// </summary>
        public ClientContext(string userId, string pWord)
        {
            if (string.IsNullOrEmpty(userId))
            {
                throw new ArgumentException("userId is null");
            }
            if (string.IsNullOrEmpty(pWord))
            {
                throw new ArgumentException("pWord is null");
            }
            UserId = userId;
            Password = pWord;
        }

        /// <summary>
        /// A single static slot shared by every thread in the process, with no lock. It is separate
        /// from the per-operation lookup in GetClientContext and the per-thread table in
        /// MultiThreadedContextFactory.
        /// </summary>
        private static ClientContext currentContext;
        public static ClientContext Current
        {
            get
            {
                return currentContext;
            }
            set
            {
                currentContext = value;
            }
        }

        /// <summary>
        /// Reads nothing from this instance; it looks up the ClientContext attached to the
        /// operation running on the calling thread. Outside a service operation, or when no
        /// extension was added, the result is null.
        /// </summary>
        public ClientContext GetClientContext()
        {
            if (OperationContext.Current == null)
            {
                return null;
            }
            else if (OperationContext.Current.Extensions == null)
            {
                return null;
            }
            else if (OperationContext.Current.Extensions.Count == 0)
            {
                return null;
            }
            else
            {
                // Find returns null when the extensions hold no ClientContext, so callers must
                // still check for null after a non-empty collection.
                return OperationContext.Current.Extensions.Find<ClientContext>();
            }
        }

        public void Attach(OperationContext owner)
        {
        }
        public void Detach(OperationContext owner)
        {
        }
    }

    public class ClientContextMessageInspector : IDispatchMessageInspector, IClientMessageInspector
    {
        /// <summary>
        /// Name and namespace must match on sender and receiver, since GetHeader locates the header
        /// by exactly this pair.
        /// </summary>
        const string headerName = "ClientContext";
        const string headerNameSpace = "MelnoVik";
        public ClientContextMessageInspector()
        {
        }

        public void AfterReceiveReply(ref Message reply, object correlationState)
        {
        }

        public object BeforeSendRequest(ref Message request, IClientChannel channel)
        {

            // With no active operation, the inspector is running in a plain client call, so the
            // identity must come from the thread-name table.
            if (OperationContext.Current == null)
            {

                // When the client sends a message to Server, there is no active Operation Context on that thread. We attach the ClientContext 
                // based on the current thread name.
                ClientContext clientContext = null;
                // Example: a thread named "Worker1" must first have called
                // MultiThreadedContextFactory.SetContext("Worker1", ctx); otherwise the call is
                // aborted here. An unnamed thread looks up the "" key.
                if (MultiThreadedContextFactory.TryGetContext(Thread.CurrentThread.Name, ref clientContext) == false)
                {
                    throw new ArgumentException("Could not find the ClientContext object by using CurrentThread.Name=" + Thread.CurrentThread.Name, "Thread.CurrentThread.Name");
                }
                MessageHeader untyped = MessageHeader.CreateHeader(headerName, headerNameSpace, clientContext);

                // Add Client Context to outgoing message headers
                request.Headers.Add(untyped);
            }
            else
            {

                // OperationContext.Current is active which means it is getting attached to an incoming message. 

                // By default when the client sends a new message to Server, the outgoing message will get the MessageHeaders which are there in the  
                // OperationContext.Current, which are actually (IDispatchMessageInspector.AfterReceiveRequest) for that request Message
                // We are however explicitly tranferring the ClientContext to the new outgoing message
                MessageHeader untyped = MessageHeader.CreateHeader(headerName, headerNameSpace, ServerServicesConnector.GetCurrentThreadClientContext());

                // Add Client Context to outgoing message headers
                request.Headers.Add(untyped);
            }

            // WCF passes this value back as correlationState to AfterReceiveReply, which ignores
            // it.
            return request.Headers.MessageId;

        }
        public object AfterReceiveRequest(ref Message request, IClientChannel channel, InstanceContext instanceContext)
        {


            ClientContext clientContext;
            // GetHeader throws when the request carries no ClientContext header, so every caller
            // must go through an endpoint with this inspector installed.
            clientContext = request.Headers.GetHeader<ClientContext>(headerName, headerNameSpace);

            // Save ClientContext based on Client Thread Name. Not on a thread-pool thread: those share one name, so other callers would get this ClientContext.
            if (!Thread.CurrentThread.IsThreadPoolThread)
            {
                MultiThreadedContextFactory.SetContext(Thread.CurrentThread.Name, clientContext);
            }
            // Adding the context here is what lets GetClientContext, and so
            // ServerServicesConnector, find it during the operation.
            OperationContext.Current.Extensions.Add(clientContext);

            // Handed back by WCF as correlationState to BeforeSendReply.
            return request.Headers.MessageId;
        }

        public void BeforeSendReply(ref Message reply, object correlationState)
        {
            // Removes the context at the end of the operation so it does not remain in the
            // OperationContext extensions.
            OperationContext.Current.Extensions.Remove(OperationContext.Current.Extensions.Find<ClientContext>());
        }
    }

    /// <summary>
    /// Lets the endpoint behavior be registered by name in configuration; WCF calls CreateBehavior
    /// to build one per configured endpoint.
    /// </summary>
    internal class ClientContextBehaviorExtensionElement : BehaviorExtensionElement
    {
        public override Type BehaviorType
        {
            get
            {
                return typeof(ClientContextEndpointBehaviorAttribute);
            }
        }

        protected override object CreateBehavior()
        {
            return new ClientContextEndpointBehaviorAttribute();
        }
    }

    public class ClientContextServiceBehaviorAttribute : Attribute, IServiceBehavior
    {
        // No new behavior is required
        public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase, System.Collections.ObjectModel.Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
        {
        }
        // Adding new Message Inspector ClientContextMessageInspector to every endpoint dispatcher
        public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
            // Only dispatch runtimes are touched, so a service behavior affects incoming messages
            // and not the host's own outgoing client calls.
            foreach (ChannelDispatcher channelDispatcher in serviceHostBase.ChannelDispatchers)
            {
                foreach (EndpointDispatcher endpointDispatcher in channelDispatcher.Endpoints)
                {
                    endpointDispatcher.DispatchRuntime.MessageInspectors.Add(new ClientContextMessageInspector());
                }
            }
        }

        public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
        }
    }

    public class ClientContextEndpointBehaviorAttribute : Attribute, IEndpointBehavior
    {
        // No new behavior is required
        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
        {
        }
        // Adding new Message Inspector ClientContextMessageInspector to the client runtime
        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {
            // Client side: makes BeforeSendRequest run for every call on this endpoint's proxy.
            clientRuntime.MessageInspectors.Add(new ClientContextMessageInspector());
        }
        // Adding new Message Inspector ClientContextMessageInspector to the endpoint dispatcher
        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
            endpointDispatcher.DispatchRuntime.MessageInspectors.Add(new ClientContextMessageInspector());
        }

        public void Validate(ServiceEndpoint endpoint)
        {
        }
    }

    /// <summary>
    /// Process-wide map from thread name to ClientContext; every read and write locks the
    /// dictionary.
    /// </summary>
    public class MultiThreadedContextFactory
    {
        static Dictionary<string, ClientContext> ClientContextList = new Dictionary<string, ClientContext>();
        public static void SetContext(string key, ClientContext context)
        {
            // Null names are stored under "", so all unnamed threads share one entry and the last
            // SetContext wins.
            if (key == null)
            {
                key = "";
            }

            lock (ClientContextList)
            {
                // Overwrites an existing entry instead of failing, so re-registering a thread name
                // just replaces its context.
                if (ClientContextList.ContainsKey(key))
                {
                    ClientContextList[key] = context;
                }
                else
                {
                    ClientContextList.Add(key, context);
                }
            }
        }
        public static bool TryGetContext(string key, ref ClientContext context)
        {
            if (key == null)
            {
                key = "";
            }
            context = null;
            lock (ClientContextList)
            {
                bool found = ClientContextList.ContainsKey(key);
                if (found)
                {
                    context = ClientContextList[key];
                    // A key stored with a null context counts as not found, so callers get false
                    // rather than a null context.
                    found = context != null;
                }
                return found;
            }
        }
    }

    public class ServerServicesConnector
    {
        public static ClientContext GetCurrentThreadClientContext()
        {
            // The new ClientContext only gives access to the instance method; the result comes
            // from the current operation's extensions.
            return new ClientContext().GetClientContext();
        }

        public static bool IsCurrentUserValid()
        {
            return IsCurrentUserValid(null, null);
        }

        public static bool IsCurrentUserValid(string operationName)
        {
            return IsCurrentUserValid(operationName, null);
        }

        public static bool IsCurrentUserValidBySecurityToken(string MachineAppIdentifier)
        {
            return IsCurrentUserValid(null, MachineAppIdentifier);
        }

        public static bool IsCurrentUserValidBySecurityToken(string operationName, string MachineAppIdentifier)
        {
            return IsCurrentUserValid(operationName, MachineAppIdentifier);
        }

        /// <summary>
        /// All overloads end here. Returns true exactly when the current operation has a
        /// ClientContext whose UserId is non-empty, so a token-only context yields false.
        /// </summary>
        public static bool IsCurrentUserValid(string operationName, string MachineAppIdentifier)
        {
            bool isValid = default;
            ClientContext clientContext = GetCurrentThreadClientContext();
            if (clientContext == null || string.IsNullOrEmpty(clientContext.UserId))
            {
                isValid = false;
            }
            else
            {
                isValid = true;
            }
            return isValid;
        }
    }
}
