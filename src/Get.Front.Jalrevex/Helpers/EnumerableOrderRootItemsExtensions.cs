/*
 * Totals list prices of order lines before discounts and rounds the result to two places.
 * SendOrderRequest uses this total as the base for its discount percentage.
 */
using Resto.Front.Api.Data.Orders;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Get.Front.Jalrevex.ApiClient.Dtos
{
    public static class EnumerableOrderRootItemsExtensions
    {
        /// <summary>
        /// Подсчет суммы всех позиций и скидок на них, учитывая модификаторы
        /// </summary>
        /// <param name="orderRootItems"></param>
        /// <returns></returns>
        public static decimal GetOrderItemsSum(this IEnumerable<IOrderRootItem> orderRootItems)
        {
            decimal sum = 0;
            foreach (IOrderRootItem orderRootItem in orderRootItems)
            {
                switch (orderRootItem)
                {
                    case IOrderProductItem product:
                        // Unlike Item, the modifier total is not divided here. Example: price 100
                        // × 2 plus one modifier at 10 × 2 gives 220.
                        sum += product.Price * product.Amount + product.AssignedModifiers.Where(m => !m.Deleted).Sum(m => m.Price * m.Amount);
                        break;
                    case IOrderCompoundItem compound:
                        sum += compound.PrimaryComponent.Price * compound.Amount + compound.CommonModifiers.Where(m => !m.Deleted).Sum(m => m.Price * m.Amount);
                        break;
                    case IOrderServiceItem service:
                        // A service line adds its price once, and line types not matched here add
                        // nothing.
                        sum += service.Price;
                        break;
                }
            }

            return Math.Round(sum, 2, MidpointRounding.AwayFromZero);
        }
    }
}
