/*
 * Declares two ballot-out actions, Against and Void, numbered 1 and 2.
 */
using System;

namespace Push.Client
{
	public enum BallotOutAction
	{
		Against = 1,
		Void = 2,
	}
}
