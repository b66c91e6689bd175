/*
 * Two enums whose default values are their zero-valued first members, Unknown and Select.
 */
namespace FlashTool.Services {
    public enum PhoneDetectStatus {
        Unknown,
        NotDetected,
        Detected,
        Recovery,
        Fastboot
    }

    public enum ScreenType {
        Select,
        Flash,
        Debug
    }
}
