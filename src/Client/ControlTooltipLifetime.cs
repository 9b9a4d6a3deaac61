/*
 * Ties a cloned tooltip to the label that shows it. The clone lives in the panel's tooltip layer,
 * outside the row that Refresh destroys, so without this every rebuild would leave its tooltips
 * behind: the clone is hidden while its label is off screen and destroyed with the label.
 */
using TMPro;
using UnityEngine;

namespace HeimKit.Client;

public sealed class ControlTooltipLifetime : MonoBehaviour
{
    private GameObject _tooltip;
    private TMP_Text _label;

    internal void Attach(GameObject tooltip, TMP_Text label)
    {
        _tooltip = tooltip;
        _label = label;
    }

    /// <summary>A tooltip stays up only while its label is on screen.</summary>
    private void Update()
    {
        if (_tooltip && _tooltip.activeSelf && (!_label || !_label.isActiveAndEnabled)) _tooltip.SetActive(false);
    }

    private void OnDisable()
    {
        if (_tooltip) _tooltip.SetActive(false);
    }

    private void OnDestroy()
    {
        if (_tooltip) Destroy(_tooltip);
        _tooltip = null;
    }
}
