/*
 * Contract for connecting, closing and restarting the BeInTouch action handler.
 */
namespace Plugin.EvbeNor.App.Interfaces
{
    public interface IBeInTouchActionHandler
    {
        void Close();

        void Connect();

        void Restart();
    }
}
