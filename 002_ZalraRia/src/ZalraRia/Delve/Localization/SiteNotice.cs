/*
 * The kinds of site notice: inside, at the entrance, or due.
 */
namespace ZalraRia.Delve.Localization
{
    public enum SiteNotice { Inside, Entrance, Due }
}
