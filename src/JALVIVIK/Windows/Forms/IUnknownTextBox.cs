/*
 * Declares a delegate and an event-argument class that holds no data.
 */
namespace JALVIVIK.Windows.Forms
{
	public delegate void IUnknownObtainedEventHandler(object sender, IUnknownObtainedEventArgs args);

	public class IUnknownObtainedEventArgs : System.EventArgs
	{
	}
}
