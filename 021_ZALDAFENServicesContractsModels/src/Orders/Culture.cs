/*
 * Value type naming a culture by display name and code. Get takes the code first and the name
 * second, the reverse of the constructor.
 */
namespace ZALDAFEN.Services.Contracts.Models.Orders
{
	public struct Culture
	{
		public string Name { get; set; }

		public string Code { get; set; }

		public Culture(string name, string code)
		{
			this.Name = name;
			this.Code = code;
		}

		public static Culture Get(string code, string name)
		{
			return new Culture(name, code);
		}

		public override string ToString()
		{
			return $"[{nameof(Name)}:{this.Name}/{nameof(Code)}:{this.Code}]";
		}
	}
}
