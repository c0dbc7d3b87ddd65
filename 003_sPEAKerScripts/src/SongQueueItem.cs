/*
 * Selects a queue entry on the first click and plays its song on the second, going through the
 * queue UI for selection. The master client starts playback itself, while other clients send a
 * play request. Clicks are ignored while the entry's drag handler reports a drag.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace sPEAKer.Scripts
{
public class SongQueueItem : MonoBehaviour, IPointerClickHandler
{
    private bool _isSelected = false;
    public string SongHash;
    public GameObject playNowText;
    private bool _isBeingDragged = false;

    public void OnPointerClick(PointerEventData eventData)
    {
        if (_isBeingDragged) return;

        if (_isSelected)
        {
            // Second click - play the song
            QueueUI.Instance.ClearSelection();

            if (Photon.Pun.PhotonNetwork.IsMasterClient)
            {
                AudioMaster.Instance.Master_PlaySongByHash(SongHash);
            }
            else
            {
                Netcode.Instance.SendRequestPlaySongByHash(SongHash);
            }
        }
        else
        {
            // First click - select this item
            QueueUI.Instance.SetSelectedItem(this);
        }
    }

    public void NotifyIsBeingDragged(bool isDragging)
    {
        _isBeingDragged = isDragging;
    }

    public void SetSelected(bool selected)
    {
        _isSelected = selected;
        // The play-now label is shown exactly while the entry is selected.
        playNowText.SetActive(_isSelected);
    }
}
}
