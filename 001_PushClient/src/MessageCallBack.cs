/*
 * Callback signature that receives one MessageBase and returns nothing.
 */
namespace Push.Client
{
	public delegate void MessageCallBack(MessageBase message);
}
