/*
 * Tests that a ClientContext registered under a thread name reaches a WCF service directly,
 * through a relaying service and through the example program, and checks the rules of the context
 * table itself. ServiceFixture opens both hosts once for the test class on fixed local ports and
 * closes them on dispose. CallAs runs each client call on a fresh, uniquely named thread that
 * first registers its context, as clients must, and returns the service's report. Report joins
 * user id, security GUID and five validity checks into one string that the tests compare whole.
 */
using System;
using System.Diagnostics;
using System.ServiceModel;
using System.Threading;
using MelnoVik.BelviTec;
using Xunit;

// The context factory is one static table for the whole process
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests
{
    [ServiceContract]
    public interface IContextService
    {
        [OperationContract]
        string Report();
    }

    // Tells what came with the call: user id, security GUID and every IsCurrentUserValid overload
    [ClientContextServiceBehavior]
    public class ContextService : IContextService
    {
        /// <summary>
        /// Builds the user id, then "|", the GUID, "|", and five bools appended as text. For
        /// example, user alice with no GUID and every check passing gives
        /// alice||TrueTrueTrueTrueTrue.
        /// </summary>
        public string Report()
        {
            ClientContext clientContext = ServerServicesConnector.GetCurrentThreadClientContext();
            return clientContext.UserId + "|" + clientContext.SecurityGUID + "|" +
                ServerServicesConnector.IsCurrentUserValid() + ServerServicesConnector.IsCurrentUserValid("Report") +
                ServerServicesConnector.IsCurrentUserValid("Report", "machine") +
                ServerServicesConnector.IsCurrentUserValidBySecurityToken("machine") +
                ServerServicesConnector.IsCurrentUserValidBySecurityToken("Report", "machine");
        }
    }

    // Calls ContextService from inside its own operation
    [ClientContextServiceBehavior]
    public class RelayService : IContextService
    {
        public string Report()
        {
            // The nested call is made from inside a service operation, not from a thread the test
            // registered. The expected bob report therefore depends on the incoming context being
            // carried into this outgoing call.
            return ServiceFixture.Channel(ServiceFixture.ContextAddress).Report();
        }
    }

    public class ServiceFixture : IDisposable
    {
        public const string ContextAddress = "http://127.0.0.1:8741/Context";
        public const string RelayAddress = "http://127.0.0.1:8742/Relay";
        /// <summary>
        /// Both hosts open when the fixture is built, before any test in the class runs.
        /// </summary>
        readonly ServiceHost contextHost = Host(typeof(ContextService), ContextAddress);
        readonly ServiceHost relayHost = Host(typeof(RelayService), RelayAddress);

        static ServiceHost Host(Type serviceType, string address)
        {
            ServiceHost host = new ServiceHost(serviceType);
            host.AddServiceEndpoint(typeof(IContextService), new BasicHttpBinding(), address);
            // Mono applies no IServiceBehavior attribute but ServiceBehaviorAttribute from the service class
            if (host.Description.Behaviors.Find<ClientContextServiceBehaviorAttribute>() == null)
            {
                host.Description.Behaviors.Add(new ClientContextServiceBehaviorAttribute());
            }
            host.Open();
            return host;
        }

        // A channel whose endpoint gets the behavior in code
        public static IContextService Channel(string address)
        {
            ChannelFactory<IContextService> factory = new ChannelFactory<IContextService>(new BasicHttpBinding(), address);
            factory.Endpoint.Behaviors.Add(new ClientContextEndpointBehaviorAttribute());
            return factory.CreateChannel();
        }

        public void Dispose()
        {
            // Closes the relay before the host it calls into.
            relayHost.Close();
            contextHost.Close();
        }
    }

    public class BelviTecTests : IClassFixture<ServiceFixture>
    {
        /// <summary>
        /// Each use builds a fresh factory from the "Context" endpoint in the test configuration.
        /// </summary>
        static readonly Func<IContextService> Configured = () => new ChannelFactory<IContextService>("Context").CreateChannel();

        // Calls from a new named thread that first registers the context, if any, for its name, as a client does
        static string CallAs(ClientContext clientContext, Func<IContextService> channel)
        {
            string report = null;
            Exception error = null;
            // Exceptions are caught inside the thread and rethrown after Join, so a failing call
            // fails the test instead of escaping on a worker thread.
            Thread thread = new Thread(() =>
            {
                if (clientContext != null)
                {
                    MultiThreadedContextFactory.SetContext(Thread.CurrentThread.Name, clientContext);
                }
                try
                {
                    report = channel().Report();
                }
                catch (Exception ex)
                {
                    error = ex;
                }
            });
            // A new GUID name gives each call its own entry in the shared table, so calls don't
            // overwrite one another or the pool thread's entry.
            thread.Name = Guid.NewGuid().ToString();
            thread.Start();
            thread.Join();
            if (error != null)
            {
                throw error;
            }
            return report;
        }

        [Fact]
        public void ServiceSeesTheCallersContext()
        {
            // A client on thread-pool threads keeps its context while the service takes calls on the pool too
            string poolThreadName = System.Threading.Tasks.Task.Run(() => Thread.CurrentThread.Name).Result;
            ClientContext pooled = new ClientContext("pooled"), found = null;
            MultiThreadedContextFactory.SetContext(poolThreadName, pooled);
            // A user id and password context is expected to pass all five checks with an empty
            // GUID. A GUID-only context is expected to fail all five with an empty user id.
            Assert.Equal("alice||TrueTrueTrueTrueTrue", CallAs(new ClientContext("alice", "secret"), Configured));
            Assert.Equal("|guid-1|FalseFalseFalseFalseFalse", CallAs(new ClientContext("guid-1"), Configured));
            // After both calls the pool thread's entry must still hold the same object, which
            // shows that the calls did not replace it.
            Assert.True(MultiThreadedContextFactory.TryGetContext(poolThreadName, ref found));
            Assert.Same(pooled, found);
        }

        [Fact]
        public void CallWithNoContextForTheThreadThrows()
        {
            // With null, nothing is registered for the thread, and the expected ArgumentException
            // reaches the test through the rethrow in CallAs.
            Assert.Throws<ArgumentException>(() => CallAs(null, Configured));
        }

        [Fact]
        public void RelayForwardsTheIncomingContext()
        {
            // bob is registered only on the client thread, yet the expected report shows that
            // ContextService saw bob through the relay.
            Assert.Equal("bob||TrueTrueTrueTrueTrue", CallAs(new ClientContext("bob", "pw"), () => ServiceFixture.Channel(ServiceFixture.RelayAddress)));
        }

        [Fact]
        public void ExamplePrintsWhatTheServiceSaw()
        {
            // The example runs with its own App.config, as its user starts it
            string example = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MelnoVik.BelviTec.Example.exe");
            bool onMono = Type.GetType("Mono.Runtime") != null;
            // Under Mono the exe runs through the mono command with its path quoted, so spaces in
            // the base directory stay one argument. "alice secret" selects the two-argument user
            // and password form.
            ProcessStartInfo startInfo = new ProcessStartInfo(onMono ? "mono" : example, (onMono ? "\"" + example + "\" " : "") + "alice secret");
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;
            using (Process process = Process.Start(startInfo))
            {
                // Output is read to the end before waiting, so the child can't block on a full
                // output pipe while the test waits for it to exit.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
                Assert.Contains("UserId: alice", output);
                Assert.Contains("IsCurrentUserValid: True", output);
            }
        }

        [Fact]
        public void ContextRules()
        {
            // Outside any service call, the check is expected to be false.
            Assert.False(ServerServicesConnector.IsCurrentUserValid());
            Assert.Throws<ArgumentException>(() => new ClientContext(""));
            Assert.Throws<ArgumentException>(() => new ClientContext("", "pw"));
            Assert.Throws<ArgumentException>(() => new ClientContext("user", ""));

            ClientContext first = new ClientContext("first"), second = new ClientContext("second"), found = null;
            // null and an empty name are expected to address one entry: a context set under null
            // is found under the empty name, and the reverse.
            MultiThreadedContextFactory.SetContext(null, first);
            Assert.True(MultiThreadedContextFactory.TryGetContext("", ref found));
            Assert.Same(first, found);
            MultiThreadedContextFactory.SetContext("", second);
            Assert.True(MultiThreadedContextFactory.TryGetContext(null, ref found));
            Assert.Same(second, found);
            Assert.False(MultiThreadedContextFactory.TryGetContext(Guid.NewGuid().ToString(), ref found));
            // Setting a null context is expected to leave the name unregistered, so the lookup
            // fails.
            MultiThreadedContextFactory.SetContext("no context", null);
            Assert.False(MultiThreadedContextFactory.TryGetContext("no context", ref found));

            // Threads register their contexts at the same time
            System.Threading.Tasks.Parallel.For(0, 4, i =>
            {
                for (int j = 0; j < 20000; j++)
                {
                    // Four workers write 80000 distinct names at once; for example, worker 3 at
                    // step 7 writes "3/7". The loop after checks that all 20000 of worker 3's
                    // names survived.
                    MultiThreadedContextFactory.SetContext(i + "/" + j, first);
                }
            });
            for (int j = 0; j < 20000; j++)
            {
                Assert.True(MultiThreadedContextFactory.TryGetContext("3/" + j, ref found));
            }
        }
    }
}
