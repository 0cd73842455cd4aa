/*
 * Declares an internal callback that takes a DbCaller and returns nothing.
 */
namespace AgentCore
{
    internal delegate void RunDbCall(DbCaller dbCaller);
}
