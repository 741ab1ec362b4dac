using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>Keeps the decorative plate and frame of the judgement badge hidden.</summary>
[DisallowMultipleComponent]
public sealed class ArcaneHUDJudgementBadge : MonoBehaviour
{
    [SerializeField] TMP_Text source; [SerializeField] Image plate, frame;
    void OnEnable() { HideBackplates(); }
    void OnDisable() { HideBackplates(); }
    /// <summary>
    /// Reapplied every LateUpdate so the plate and frame stay hidden whenever anything re-enables
    /// them.
    /// </summary>
    void LateUpdate() { HideBackplates(); }
    void HideBackplates() { if (plate != null) plate.enabled = false; if (frame != null) frame.enabled = false; }
}
