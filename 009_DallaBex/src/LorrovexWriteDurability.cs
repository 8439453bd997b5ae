/*
 * Two write durability modes; Secure is the zero default value.
 */
namespace DallaBex;

public enum LorrovexWriteDurability
{
    Secure = 0,

    Fast = 1,
}
