// Stand-in for the TV server's controller, which the host hands to SmallWebServer.Start and on to
// every plugin's Initialize. No member of it is called here.
namespace TvControl
{
    public interface IController
    {
    }

    public class Controller : IController
    {
    }
}
