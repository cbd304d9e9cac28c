/*
 * Core order data shared by every order stage: user, store, products, vouchers, delivery address,
 * references and culture codes, plus a State built from combined flags. The store and user ids are
 * read from the attached Store and User objects rather than stored separately. The paid, placed,
 * canceled and closed stages build on this class and OR their own flags into State.
 */
using System;
using System.Collections.Generic;
using ZALDAFEN.Services.Contracts.Models.Menus;
using ZALDAFEN.Services.Contracts.Models.Stores;
using ZALDAFEN.Services.Contracts.Models.Users;
using ZALDAFEN.Services.Contracts.Models.Vouchers;
using ZALDAFEN.Services.Contracts.Models.Products;
using ZALDAFEN.Services.Contracts.Tools;

namespace ZALDAFEN.Services.Contracts.Models.Orders
{
	using Products;

	/// <summary>
	/// Base order class.
	/// </summary>
	public class BaseOrder : OrderIdentity, IOrder
	{
		/// <summary>
		/// Derived from the attached store, giving -1 when no store is set.
		/// </summary>
		public override int StoreId => this.Store?.Id ?? -1;

		/// <summary>
		/// Derived from the attached user, giving null when no user is set.
		/// </summary>
		public override string UserId => this.User?.Id;

		public UserInfo User { get; set; }

		public Store Store { get; set; }

		public OrderClass Class { get; set; }

		public OrderState State { get; set; }

		public List<IBaseProduct> Products { get; set; }

		public List<IVoucher> Vouchers { get; set; }

		public Address DeliveryAddress { get; set; }

		public string Comment { get; set; }

		public OrderRefDictionary OrderRefs { get; set; }

		public string UICultureCode { get; set; }

		public string MenuCultureCode { get; set; }

		public BaseOrder()
		{
			// State starts at its default value, so the result is exactly Created; the base
			// constructor has already stamped CreateDate with the current UTC time.
			this.State = this.State | OrderState.Created;
		}

		/// <summary>
		/// Unlike the parameterless form, this does not add Created: State is taken as passed in,
		/// and Vouchers is left null.
		/// </summary>
		public BaseOrder(
			UserInfo user,
			Store store,
			DateTimeOffset createDate,
			OrderClass orderClass,
			List<IBaseProduct> products,
			Address deliveryAddress,
			string comment,
			OrderRefDictionary orderRefs,
			string uiCultureCode,
			string menuCultureCode,
			OrderState state)
		{
			this.User = user;
			this.Store = store;
			this.CreateDate = createDate;

			this.Products = products;
			this.Class = orderClass;
			this.DeliveryAddress = deliveryAddress;
			this.Comment = comment;
			this.OrderRefs = orderRefs;
			this.UICultureCode = uiCultureCode;
			this.MenuCultureCode = menuCultureCode;
			this.State = state;
		}
	}
}
