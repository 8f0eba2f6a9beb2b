/*
 * Pairs a hardware combination ID with its configuration file path.
 */
namespace NORSAVEX.Model
{
    internal struct MatchConfigData
    {
        internal int CombinationID { get; set; }
        internal string ConfigPath { get; set; }
    }
}
