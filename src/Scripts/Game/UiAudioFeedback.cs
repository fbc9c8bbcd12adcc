/*
 * Plays a UI cue for a Button: at full volume on click, and quieter when the pointer enters or
 * selection reaches it while it is interactable.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace MissionMoon
{
    public sealed class UiAudioFeedback : MonoBehaviour, IPointerEnterHandler, ISelectHandler
    {
        private Button button;
        private void Awake()
        {
            // A Button on this GameObject is a precondition here.
            button = GetComponent<Button>();
            button.onClick.AddListener(Confirm);
        }
        private void Confirm()
        {
            GameAudio.Play(AudioCue.Ui);
        }
        private void Highlight()
        {
            if (button && button.IsInteractable())
            {
                // A gain of 0.35 keeps the hover and selection cues quieter than the click cue.
                GameAudio.Play(AudioCue.Ui, gain: 0.35f);
            }
        }
        public void OnPointerEnter(PointerEventData data)
        {
            Highlight();
        }

        public void OnSelect(BaseEventData data)
        {
            Highlight();
        }
    }
}
