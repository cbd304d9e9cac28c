/*
 * Outcome of a close request. Success stamps DateClosed with the current UTC time and stores null
 * errors; the Failure overloads leave DateClosed null and keep an empty or given error list, so
 * Succeeded, not the date, decides the outcome.
 */
using System;
using System.Collections.Generic;

namespace ZALDAFEN.Services.Contracts.Models.Orders
{
	public class CloseOrderResult : OrderResult
	{
		public DateTimeOffset? DateClosed { get; }

		public CloseOrderResult(
			ErrorType errorType, 
			IEnumerable<string> errors, 
			DateTimeOffset? dateClosed)
			:base(errorType, errors)
		{
			this.DateClosed = dateClosed;
		}

		public static CloseOrderResult Success()
		{
			return new CloseOrderResult(ErrorType.Success, null, DateTimeOffset.UtcNow);
		}

		public static CloseOrderResult Failure(ErrorType category)
		{
			return new CloseOrderResult(category, new List<string> { }, null);
		}

		public static CloseOrderResult Failure(ErrorType category, IEnumerable<string> errors)
		{
			return new CloseOrderResult(category, errors, null);
		}
	}
}
