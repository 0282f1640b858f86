/*
 * Generic contract that builds a T from a CALLETIXTopicMessageParser at a given iteration.
 */
namespace Push.Client
{
	public interface IMessageItem<T>
	{
		T ParseItem(CALLETIXTopicMessageParser messageParser, int iteration);
	}
}
