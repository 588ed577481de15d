namespace NorraVel
{
    using Microsoft.AspNetCore.SignalR;

    /// <summary>
    /// The browser IDE sends its JSON debug messages here and gets every debug event back through
    /// the client event broadcastMessage(name, message).
    /// </summary>
    public class DebugHub : Hub
    {
        public static IHubContext<DebugHub> GlobalDebugHubContext
        {
            get { return MyServiceLocator.Resolve<IHubContext<DebugHub>>(); }
        }

        public void DebugMessage(string message)
        {
            DebugHandler.Instance.DebugMessage(message);
        }
    }
}
