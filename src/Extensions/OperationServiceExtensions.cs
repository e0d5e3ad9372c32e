using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Organization.Sections;

namespace ObriRel.DranoLia.Extensions
{
    public static class OperationServiceExtensions
    {
        /// <summary>
        /// Captured once when the class is first used, so a terminal group change at runtime is not
        /// seen until the plugin reloads.
        /// </summary>
        private static readonly Guid _terminalsGroupId = PluginContext.Operations.GetHostTerminalsGroup().Id;
        /// <summary>
        /// Snapshot of active products taken at type initialization; products activated or changed
        /// later are not found by SKU lookups.
        /// </summary>
        private static readonly List<IProduct> products = PluginContext.Operations.GetActiveProducts().ToList();

        /// <summary>
        /// Gets a list of visible products from the operation service.
        /// </summary>
        /// <param name="operationService">The operation service.</param>
        /// <returns>A list of visible products.</returns>
        public static List<IProduct> GetVisibleProducts(this IOperationService operationService)
        {
            // Unlike the cached list, this queries all products on each call, so the result
            // reflects current activity flags.
            var activeProducts = operationService.GetAllProducts().Where(p => p.IsActive).ToList();
            var restaurantSections = operationService.GetRestaurantSections();
            var sections = new HashSet<IRestaurantSection>(restaurantSections);

            var visibleProducts = new List<IProduct>();

            foreach (var product in activeProducts)
            {
                // The Id check keeps the result free of duplicates even if the product source
                // repeats an entry, at a linear cost per product.
                if (GetIncludedInMenuSectionsByProductForCurrentGroup(operationService, product).Any(s => sections.Contains(s))
                    && !visibleProducts.Any(i => i.Id == product.Id))
                {
                    visibleProducts.Add(product);
                }
            }

            return visibleProducts;
        }

        /// <summary>
        /// Checks if a product is visible in the operation service.
        /// </summary>
        /// <param name="operationService">The operation service.</param>
        /// <param name="product">The product to check.</param>
        /// <returns><c>true</c> if the product is visible; otherwise, <c>false</c>.</returns>
        public static bool CheckProductVisibility(this IOperationService operationService, IProduct product)
        {
            // Sections are matched by plain list containment here, without the HashSet used for
            // the bulk query.
            var sections = operationService.GetRestaurantSections();

            return GetIncludedInMenuSectionsByProductForCurrentGroup(operationService, product).Any(s => sections.Contains(s));
        }

        /// <summary>
        /// Gets a visible product by its SKU from the operation service.
        /// </summary>
        /// <param name="operationService">The operation service.</param>
        /// <param name="sku">The SKU of the product.</param>
        /// <returns>The visible product if found; otherwise, <c>null</c>.</returns>
        public static IProduct? GetVisibleProductBySku(this IOperationService operationService, string sku)
        {
            // Looks up the cached snapshot, not the live product list; the first product with a
            // matching Number wins.
            var product = products.FirstOrDefault(i => i.Number == sku);
            if (product == null)
            {
                return null;
            }

            var sections = operationService.GetRestaurantSections();

            if (GetIncludedInMenuSectionsByProductForCurrentGroup(operationService, product).Any(s => sections.Contains(s)))
            {
                return product;
            }

            return null;
        }

        /// <summary>
        /// A product counts as visible only through menu sections owned by this terminal group.
        /// </summary>
        private static IEnumerable<IRestaurantSection> GetIncludedInMenuSectionsByProductForCurrentGroup(
            this IOperationService operationService, IProduct product)
        {
            return operationService.GetIncludedInMenuSectionsByProduct(product)
                .Where(x => x.TerminalsGroup.Id.Equals(_terminalsGroupId));
        }
    }
}
