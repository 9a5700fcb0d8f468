// Stand-in for Alexa.Extensions, the SDK of the host program that loads the plug-in through MEF:
// only the interface and the states that the plug-in uses.
using System.Threading.Tasks;

namespace Alexa.Extensions
{
    public interface IAlexaStateHandler
    {
        Task OnStateChangedAsync(AlexaState newState);
    }

    public enum AlexaState
    {
        Active,
        Analyzing,
        Disconnected,
        DoNotDisturb,
        Error,
        MicrophoneMuted,
        Notification,
        NotificationUnheard,
        Processing,
        Waking
    }
}
