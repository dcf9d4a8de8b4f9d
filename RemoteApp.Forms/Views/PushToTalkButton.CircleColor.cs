/*
 * Adds a private Color field for the push-to-talk button's circle.
 */
using Xamarin.Forms;

namespace RemoteApp.Forms.Views
{
	public partial class PushToTalkButton
	{
		private Color _circleColor;
	}
}
