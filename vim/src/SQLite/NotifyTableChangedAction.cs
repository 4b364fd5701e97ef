/*
 * Names three table change kinds: Insert 0, Update 1, Delete 2.
 */
namespace SQLite
{
    public enum NotifyTableChangedAction
    {
        Insert,
        Update,
        Delete,    
    }
}
