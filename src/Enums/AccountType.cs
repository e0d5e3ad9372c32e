/*
 * Two enums, one for account kinds and one for operation result statuses.
 */
namespace ObriRel.DranoLia.Enums
{
    
    public enum AccountType
    {
        Money,
        Ware,
        Action
    }

    public enum StatusType
    {
        Success,
        NotEnoughFunds,
        AccountBlocked,
        OperationForbidden
    }
}
