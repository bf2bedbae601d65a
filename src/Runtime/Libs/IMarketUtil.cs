/*
 * Declares showing and hiding a catalog by id, and buying a product by id and amount.
 */
namespace Mivalix.Runtime.Libs
{
    public interface IMarketUtil
    {
        void ShowCatalog(AssemblyInstance script, string catalogId);
        void HideCatalog();
        void PurchaseProduct(AssemblyInstance script, string productId, int amount);
    }
}
