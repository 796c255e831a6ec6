/*
 * Enumerates licensable products: Aspect has value zero and Test has value one.
 */
namespace Bridge.Licensing.Core.Entities
{
    public enum LicensedProduct
    {
        Aspect,
        Test
    }
}
