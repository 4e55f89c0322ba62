/*
 * Runs the WhoAmI service in process and calls it as a client, so the reply shows what context
 * crossed the call. Main builds a ClientContext from the arguments and opens a host at the address
 * of the configured client endpoint. It then registers the context under the current thread's name
 * and only after that calls through a channel from the same factory. WhoAmIService reads the
 * context back on the server side and reports it.
 */
using System;
using System.ServiceModel;
using System.Threading;

namespace MelnoVik.BelviTec.Example
{
    [ServiceContract]
    public interface IWhoAmIService
    {
        [OperationContract]
        string WhoAmI();
    }

    [ClientContextServiceBehavior]
    public class WhoAmIService : IWhoAmIService
    {
        // Tells what ClientContext came with the call
        public string WhoAmI()
        {
            ClientContext clientContext = ServerServicesConnector.GetCurrentThreadClientContext();
            return "UserId: " + clientContext.UserId + Environment.NewLine +
                "SecurityGUID: " + clientContext.SecurityGUID + Environment.NewLine +
                "IsCurrentUserValid: " + ServerServicesConnector.IsCurrentUserValid();
        }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            // Exactly one or two arguments are accepted. Anything else prints the usage and exits
            // with 2, which keeps it apart from exit code 1 for a rejected context.
            if (args.Length < 1 || args.Length > 2)
            {
                Console.Error.WriteLine("usage: MelnoVik.BelviTec.Example <userId> <password> | <securityGUID>");
                return 2;
            }

            ClientContext clientContext;
            try
            {
                // Two arguments pick the user id and password constructor; one argument picks the
                // security GUID constructor.
                clientContext = args.Length == 2 ? new ClientContext(args[0], args[1]) : new ClientContext(args[0]);
            }
            catch (ArgumentException ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }

            // The client endpoint, with its behavior, comes from App.config; the service is hosted on its address
            ChannelFactory<IWhoAmIService> factory = new ChannelFactory<IWhoAmIService>("WhoAmI");
            ServiceHost host = new ServiceHost(typeof(WhoAmIService));
            // The host listens on the very URI the client factory targets, so both sides always
            // agree on one address.
            host.AddServiceEndpoint(typeof(IWhoAmIService), new BasicHttpBinding(), factory.Endpoint.Address.Uri);
            // Mono applies no IServiceBehavior attribute but ServiceBehaviorAttribute from the service class
            if (host.Description.Behaviors.Find<ClientContextServiceBehaviorAttribute>() == null)
            {
                host.Description.Behaviors.Add(new ClientContextServiceBehaviorAttribute());
            }
            host.Open();
            try
            {
                // Registration must happen before the call, because the channel is created and
                // used only after it. The key is this thread's name, which may be null.
                MultiThreadedContextFactory.SetContext(Thread.CurrentThread.Name, clientContext);
                Console.WriteLine(factory.CreateChannel().WhoAmI());
            }
            finally
            {
                // Runs whether or not the call throws; a thrown exception still propagates and
                // skips the return of 0.
                factory.Close();
                host.Close();
            }
            return 0;
        }
    }
}
