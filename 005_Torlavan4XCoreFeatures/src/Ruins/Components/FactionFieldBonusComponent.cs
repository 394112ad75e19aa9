/*
 * Holds nine numeric bonus values addressed by field ids 1 to 9: Reset sets each one to 1.0, and
 * the get and set methods map an id onto its field.
 */
using Torlavan.Api;
using Torlavan.Api.Modding;

namespace Torlavan4X.Core.Features.Ruins.Components;

[ModComponent("torlavan4x.core.faction_field_bonus")]
public struct FactionFieldBonusComponent : IComponent
{
    /// <summary>
    /// A default-constructed component has every field at 0.0, not 1.0, until Reset is called.
    /// </summary>
    public double Field1Bonus;
    public double Field2Bonus;
    public double Field3Bonus;
    public double Field4Bonus;
    public double Field5Bonus;
    public double Field6Bonus;
    public double Field7Bonus;
    public double Field8Bonus;
    public double Field9Bonus;

    public void Reset()
    {
        Field1Bonus = 1.0;
        Field2Bonus = 1.0;
        Field3Bonus = 1.0;
        Field4Bonus = 1.0;
        Field5Bonus = 1.0;
        Field6Bonus = 1.0;
        Field7Bonus = 1.0;
        Field8Bonus = 1.0;
        Field9Bonus = 1.0;
    }

    /// <summary>
    /// Any id outside 1 to 9 reads as 1.0, the value Reset assigns, so an unknown id looks like an
    /// untouched field after Reset.
    /// </summary>
    public double GetFieldBonus(int fieldId)
    {
        return fieldId switch
        {
            1 => Field1Bonus,
            2 => Field2Bonus,
            3 => Field3Bonus,
            4 => Field4Bonus,
            5 => Field5Bonus,
            6 => Field6Bonus,
            7 => Field7Bonus,
            8 => Field8Bonus,
            9 => Field9Bonus,
            _ => 1.0,
        };
    }

    public void SetFieldBonus(int fieldId, double value)
    {
        // Ids outside 1 to 9 are ignored without error: SetFieldBonus(10, 2.0) changes nothing,
        // and GetFieldBonus(10) still returns 1.0.
        switch (fieldId)
        {
            case 1:
                Field1Bonus = value;
                break;
            case 2:
                Field2Bonus = value;
                break;
            case 3:
                Field3Bonus = value;
                break;
            case 4:
                Field4Bonus = value;
                break;
            case 5:
                Field5Bonus = value;
                break;
            case 6:
                Field6Bonus = value;
                break;
            case 7:
                Field7Bonus = value;
                break;
            case 8:
                Field8Bonus = value;
                break;
            case 9:
                Field9Bonus = value;
                break;
        }
    }
}
