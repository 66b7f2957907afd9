/*
 * Enums for profile map and vehicle-switch modes; SwitchWithVehicleMode starts at 1, so zero names
 * no member.
 */
namespace CharacterProfile
{
    public enum ProfileMapMode
    {
        SinglePlayer = 0,

        Multiplayer = 1
    }

    public enum SwitchWithVehicleMode
    {
        None = 1,

        PersonalVehicle = 2,

        RandomUsableInGame = 3
    }
}
