/*
 * Price formats, with Undefined at 0 as the default value.
 */
using System;

namespace Push.Client
{
	public enum PriceFormat
	{
		Undefined = 0,
		Decimal = 1,
		Fractional = 2,
		American = 3,
	}
}
