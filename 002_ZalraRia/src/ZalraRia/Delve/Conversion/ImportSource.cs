/*
 * Names the sources that data can be imported from, and the forms a stored world value can take.
 */
namespace ZalraRia.Delve.Conversion
{
    public enum ImportSource
    {
        MaxDungeonRooms,
        MoreDungeonResets,
        RestockRegen,
        ValheimAdminTool,
        EliteCreaturesReborn
    }

    public enum WorldValue
    {
        DayPlusOne,
        Text,
        SpotPackage
    }
}
