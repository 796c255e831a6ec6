/*
 * Contract for one licensed item: a demand check, a plan name and a numeric limit.
 */
namespace Bridge.Licensing
{
    public interface ILicensedItem
    {
        bool Demand();

        string GetPlanName();

        int GetLimit();
    }
}
