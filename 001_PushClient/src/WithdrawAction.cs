/*
 * Four withdrawal actions with explicit values 1 to 4.
 */
using System;

namespace Push.Client
{
	public enum WithdrawAction
	{
		Against = 1,
		Void = 2,
		TattersalsRule4 = 3,
		WithdrawalProhibited = 4,
	}
}
