/*
 * Three power policies stored as explicit byte values, zero through two.
 */
namespace ZalroRia.PoeMcu.Communication;

public enum PoePowerPolicy : byte
{
    ActualConsumption = 0,

    DetectedClass = 1,

    RegisterBudget = 2,
}
