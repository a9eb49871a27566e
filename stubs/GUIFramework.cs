// Stand-in for Valheim's GUI framework dropdown.
using TMPro;

namespace GUIFramework;

public class GuiDropdown : TMP_Dropdown { }
