namespace LorlaRel.DataEntities
{
    public enum ActionPlan { MigrateToSharePoint = 1, Archived = 2, LobApp = 3, RemainsOnExchange = 4 };       
}
