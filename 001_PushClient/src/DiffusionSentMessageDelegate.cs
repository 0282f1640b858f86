/*
 * Callback signature taking a sender and a DiffusionMessageSentArgs value, returning nothing.
 */
namespace Push.Client
{
	public delegate void DiffusionSentMessageDelegate(object sender, DiffusionMessageSentArgs e);
}
