/*
 * Pairs a combination ID with the firmware package configuration matched to it.
 */
namespace NORSAVEX.Model
{
    public struct FwConfigMatchResult
    {
        public FirmwareCollectionPackageRawData Config { get; }

        public int CombinationID { get; }

        public FwConfigMatchResult(int id, FirmwareCollectionPackageRawData config)
        {
            CombinationID = id;
            Config = config;
        }
    }
}
