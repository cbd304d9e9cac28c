/*
 * Outcome of a cancel request: an error category, messages and, on success, the cancellation time.
 * Success stores a null error list, while both Failure overloads leave DateCanceled null and pass
 * either an empty or the given error list.
 */
using System;
using System.Collections.Generic;

namespace ZALDAFEN.Services.Contracts.Models.Orders
{
	public class CancelOrderResult : OrderResult
	{
		public DateTimeOffset? DateCanceled { get; }

		public CancelOrderResult(
			ErrorType errorType, 
			IEnumerable<string> errors, 
			DateTimeOffset? dateCanceled)
			:base(errorType, errors)
		{
			this.DateCanceled = dateCanceled;
		}

		public static CancelOrderResult Success(DateTimeOffset dateCanceled)
		{
			return new CancelOrderResult(ErrorType.Success, null, dateCanceled);
		}

		public static CancelOrderResult Failure(ErrorType category)
		{
			return new CancelOrderResult(category, new List<string> { }, null);
		}

		public static CancelOrderResult Failure(ErrorType category, IEnumerable<string> errors)
		{
			return new CancelOrderResult(category, errors, null);
		}
	}
}
