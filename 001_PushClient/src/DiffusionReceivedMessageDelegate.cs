/*
 * Callback signature taking a sender and a DiffusionMessageReceivedArgs value, returning nothing.
 */
namespace Push.Client
{
	public delegate void DiffusionReceivedMessageDelegate(object sender, DiffusionMessageReceivedArgs e);
}
