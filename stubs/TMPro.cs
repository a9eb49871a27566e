// Stand-in for TextMesh Pro's text and dropdown.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;

namespace TMPro;

public class TMP_Text : MonoBehaviour
{
    public string text;
}

public class TMP_Dropdown : MonoBehaviour
{
    public class OptionData(string text)
    {
        public string text = text;
    }

    public class DropdownEvent : UnityEvent<int> { }

    int _value;
    public List<OptionData> options = new();
    public DropdownEvent onValueChanged = new();

    // Setting a new value notifies the listeners.
    public int value
    {
        get => _value;
        // No clamp here; TextMesh Pro clamps a new value into the options' index range.
        set
        {
            if (value == _value) return;
            _value = value;
            onValueChanged.Invoke(value);
        }
    }

    public void SetValueWithoutNotify(int input) => _value = input;
    public void AddOptions(List<string> options) => this.options.AddRange(options.Select(o => new OptionData(o)));

    public void ClearOptions()
    {
        options.Clear();
        _value = 0;
    }
}
