/*
 * A shard rule: a name compared with FMW_ShardRule names, plus parameter text such as the FD table
 * limit.
 */
namespace NORTALIN
{
    class FMW_Shard_Rule
    {
        internal string _rule = "";
        internal string _params = "";
    }
}
