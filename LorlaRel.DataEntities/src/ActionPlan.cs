/*
 * Declares the fixed, explicitly numbered action plans a folder can carry.
 */
namespace LorlaRel.DataEntities
{
    public enum ActionPlan { Unspecified = 0, MigrateToSharePoint = 1, Archived = 2, LobApp = 3, RemainsOnExchange = 4 };       
}
