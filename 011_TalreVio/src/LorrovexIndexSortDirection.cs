/*
 * Index sort order stored in one byte. Ascending is 0, so a default value sorts ascending.
 */
namespace TalreVio;

public enum LorrovexIndexSortDirection : byte
{
    Ascending = 0,
    Descending = 1,
}
