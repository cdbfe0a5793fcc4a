namespace ValvaRio
{
    /// <summary>
    /// The hotkey actions; each value is also the hotkey's registration id and its value in
    /// HotkeyConfigurationClient.xml.
    /// </summary>
    public enum HOTKEY_ACTION
    {
        SOFTKEY_1 = 1,
        SOFTKEY_2,
        SOFTKEY_3,
        SOFTKEY_4,
        SOFTKEY_5,
        SOFTKEY_6,
        SOFTKEY_7,
        SOFTKEY_8,
        SOFTKEY_9,
        SOFTKEY_0,
        REVERSE_GEAR
    }

    /// <summary>
    /// Modifier bits, the same as in HotkeyConstants.
    /// </summary>
    public enum KeyModifier
    {
        MOD_ALT = 1,
        MOD_CONTROL = 2,
        MOD_SHIFT = 4,
        MOD_WIN = 8
    }

    /// <summary>
    /// The Controls grid's columns, built from GlobalHotkey's properties Action and Assigned.
    /// </summary>
    public enum KEYDEF_DGVCOL
    {
        COL_KEYLABEL,
        COL_KEYDEF
    }
}
