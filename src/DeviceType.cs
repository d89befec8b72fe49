/*
 * Sixteen device kinds, numbered 0 (Plug) through 15 (Unknown).
 */
namespace KasaLib
{
    public enum DeviceType
    {
        Plug, Bulb, Strip, Camera, WallSwitch, StripSocket, Dimmer,
        LightStrip, Sensor, Hub, Fan, Thermostat, Vacuum, Chime, Doorbell, Unknown
    }
}
