/*
 * Shared result shape for order operations: an error category and messages, where success means
 * exactly the Success category, whatever Errors holds.
 */
using System.Collections.Generic;

namespace ZALDAFEN.Services.Contracts.Models.Orders
{
	public abstract class OrderResult : IResult
	{
		public ErrorType Category { get; set; }

		public IEnumerable<string> Errors { get; }

		public bool Succeeded => this.Category == ErrorType.Success;

		protected OrderResult(ErrorType errorType, IEnumerable<string> errors)
		{
			this.Category = errorType;
			this.Errors = errors;
		}
	}
}
