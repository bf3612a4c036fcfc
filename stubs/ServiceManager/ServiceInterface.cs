// Stand-in for the support assistant's HP.SupportFramework.ServiceManager.Interfaces.ServiceInterface, part of the
// host program that starts ProductConfig, which can't be had: one service interface for the process, whose event
// channel Close closes. Nothing here listens on that channel.
namespace HP.SupportFramework.ServiceManager.Interfaces
{
    public class ServiceInterface
    {
        private static readonly ServiceInterface instance = new ServiceInterface();
        private bool isChannelClosed = false;

        /// <summary>
        /// The process's one service interface
        /// </summary>
        public static ServiceInterface Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// Closes the event channel; closing it again does nothing
        /// </summary>
        public void Close()
        {
            if (isChannelClosed) return;
            isChannelClosed = true;
        }
    }
}
