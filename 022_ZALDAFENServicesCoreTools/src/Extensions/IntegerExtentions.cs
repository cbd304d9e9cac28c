/*
 * Tests whether an integer is selected by a comma-separated filter of numbers, exclusions marked
 * with !, and the wildcard *.
 */
using System.Linq;

namespace ZALDAFEN.Services.Core.Tools.Extensions
{
    public static class IntegerExtentions
    {
        public static bool IsFoFilterMatch(this int val, string str)
        {
            if (string.IsNullOrEmpty(str))
                return false;
            
            // 84, 85, !85, 89, 193         -> match 84, 85, 89 and 193
            // 84, 85, !85, 89, *           -> match all besides 85
            // *                            -> match all
            
            var arr = str.Split(',').Select(x => x.Trim()).ToArray();
            // With * present only the ! entries count; without it ! entries are ignored, so 84,
            // !84 matches 84. Any other non-numeric entry makes int.Parse throw.
            if (arr.Contains("*"))
            {
                return (arr.Where(x => x.StartsWith("!")).Select(x => int.Parse(x.TrimStart('!')))).Contains(val) == false;
            }

            return arr.Where(x => !x.StartsWith("!")).Select(int.Parse).Contains(val);
        }
    }
}
