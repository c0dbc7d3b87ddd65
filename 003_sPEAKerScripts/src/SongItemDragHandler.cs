/*
 * Lets a queue entry be dragged to a new position in its list. When a drag begins, the item leaves
 * its list for the canvas and a faint placeholder takes its slot. Each drag event moves the item
 * under the pointer, moves the placeholder to the slot computed from the pointer, and scrolls the
 * list when the pointer nears a viewport edge. On release the item returns to the list at that
 * slot, the placeholder is removed and the queue UI is told to reorder. The owning queue item's
 * drag flag is raised for the whole drag and cleared one frame after it ends.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using System;
using System.Collections;

namespace sPEAKer.Scripts
{
public class SongItemDragHandler : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
{
    /// <summary>
    /// Parent and sibling index captured at drag start; the item is put back under this parent on
    /// release.
    /// </summary>
    private Transform _originalParent;
    private Transform _dragParent;
    private RectTransform _dragParentRect;
    private GameObject _ghostItem;
    private int _originalSiblingIndex;
    private ScrollRect _scrollRect;
    private RectTransform _viewportRect;
    private Coroutine _autoScrollCoroutine;
    private Vector2 _dragOffset;
    private SongQueueItem _songQueueItem;

    void Start()
    {
        _songQueueItem = GetComponent<SongQueueItem>();
        // The enclosing canvas hosts the item while dragging, so it can move freely outside the
        // list.
        _dragParent = GetComponentInParent<Canvas>().transform;
        _dragParentRect = _dragParent as RectTransform;

        // Optional; without a ScrollRect above the item, auto-scrolling is skipped.
        _scrollRect = GetComponentInParent<ScrollRect>();
        if (_scrollRect != null)
        {
            _viewportRect = _scrollRect.viewport;
        }
    }

    public void OnBeginDrag(PointerEventData eventData)
    {
        _songQueueItem.NotifyIsBeingDragged(true);
        
        _originalParent = transform.parent;
        _originalSiblingIndex = transform.GetSiblingIndex();

        // Create ghost item
        CreateGhostItem();

        transform.SetParent(_dragParent);
        // Stops the dragged image from catching raycasts, so pointer events reach what lies
        // beneath it.
        GetComponent<Image>().raycastTarget = false;

        if (_dragParentRect != null)
        {
            Vector2 localPoint;
            // A null camera maps screen points as for a Screen Space - Overlay canvas.
            RectTransformUtility.ScreenPointToLocalPointInRectangle(
                _dragParentRect,
                eventData.position,
                null,
                out localPoint);

            // Keeps the grab point under the pointer: an item at (100, -40) grabbed at (120, -30)
            // gives an offset of (-20, -10).
            _dragOffset = (transform as RectTransform).anchoredPosition - localPoint;
        }
    }

    public void OnDrag(PointerEventData eventData)
    {
        if (_dragParentRect != null)
        {
            Vector2 localPoint;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(
                _dragParentRect,
                eventData.position,
                null,
                out localPoint);

            (transform as RectTransform).anchoredPosition = localPoint + _dragOffset;
        }

        // Update ghost item position
        UpdateGhostPosition(eventData);

        // Handle auto-scrolling
        HandleAutoScroll(eventData);
    }

    public void OnEndDrag(PointerEventData eventData)
    {
        // Clearing the flag a frame later means a click delivered in the same frame as the release
        // still sees the item as dragged.
        StartCoroutine(ResetDragFlagAfterFrame());
        
        StopAutoScroll();
        // Computed before the item rejoins the list, while the placeholder still occupies a slot
        // among the children.
        var dropIndex = CalculateDropIndex(eventData);
        
        transform.SetParent(_originalParent);
        transform.SetSiblingIndex(dropIndex);

        DestroyGhostItem();
        GetComponent<Image>().raycastTarget = true;
        
        QueueUI.Instance.HandleQueueReorder();
    }

    private IEnumerator ResetDragFlagAfterFrame()
    {
        yield return null; // Wait for one frame
        _songQueueItem.NotifyIsBeingDragged(false);
    }

    private void HandleAutoScroll(PointerEventData eventData)
    {
        if (_scrollRect == null || _viewportRect == null) return;

        Vector2 localPoint;
        RectTransformUtility.ScreenPointToLocalPointInRectangle(
            _viewportRect,
            eventData.position,
            null,
            out localPoint);

        // Thresholds measure y downward from the viewport's top edge at 0: with a height of 400,
        // scrolling up starts above y = -50 and scrolling down starts below y = -350.
        float viewportHeight = _viewportRect.rect.height;
        float thresholdSize = 50f;
        
        // Top threshold
        float topThreshold = -thresholdSize;
        // Bottom threshold
        float bottomThreshold = -viewportHeight + thresholdSize;

        // A running coroutine is left in place, so a new one starts only after the pointer has
        // returned to the middle band.
        if (localPoint.y > topThreshold)
        {
            // Scroll up
            if (_autoScrollCoroutine == null)
            {
                _autoScrollCoroutine = StartCoroutine(AutoScrollCoroutine(350f));
            }
        }
        else if (localPoint.y < bottomThreshold)
        {
            // Scroll down
            if (_autoScrollCoroutine == null)
            {
                _autoScrollCoroutine = StartCoroutine(AutoScrollCoroutine(-350f));
            }
        }
        else
        {
            StopAutoScroll();
        }
    }

    /// <summary>
    /// Runs until stopped, turning units per second into a normalized rate: 350 over a content
    /// height of 1400 moves 0.25 per second, and positive values move toward the top.
    /// </summary>
    private IEnumerator AutoScrollCoroutine(float scrollSpeed)
    {
        while (_scrollRect != null)
        {
            // Calculate normalized scroll speed
            float normalizedScrollSpeed = scrollSpeed / _scrollRect.content.rect.height;
            
            // Apply scrolling
            _scrollRect.verticalNormalizedPosition = Mathf.Clamp01(
                _scrollRect.verticalNormalizedPosition + normalizedScrollSpeed * Time.deltaTime);
            
            yield return null;
        }
    }

    private void StopAutoScroll()
    {
        if (_autoScrollCoroutine != null)
        {
            StopCoroutine(_autoScrollCoroutine);
            _autoScrollCoroutine = null;
        }
    }

    private void CreateGhostItem()
    {
        _ghostItem = new GameObject("GhostItem");
        _ghostItem.transform.SetParent(_originalParent, false);
        
        // Add RectTransform and copy properties
        var ghostRect = _ghostItem.AddComponent<RectTransform>();
        var originalRect = GetComponent<RectTransform>();
        ghostRect.sizeDelta = originalRect.sizeDelta;

        // Add image
        var ghostImage = _ghostItem.AddComponent<Image>();
        ghostImage.color = new Color(1f, 1f, 1f, 0.2f);

        // Add layout element
        var layoutElement = _ghostItem.AddComponent<LayoutElement>();
        var originalLayout = GetComponent<LayoutElement>();
        if (originalLayout != null)
        {
            // Copies the item's height and width preferences so the layout reserves the same space
            // for the placeholder.
            layoutElement.minHeight = originalLayout.minHeight;
            layoutElement.preferredWidth = originalLayout.preferredWidth;
        }

        // Set initial position
        _ghostItem.transform.SetSiblingIndex(_originalSiblingIndex);
    }

    private void UpdateGhostPosition(PointerEventData eventData)
    {
        if (_ghostItem == null) return;

        _ghostItem.transform.SetSiblingIndex(CalculateDropIndex(eventData));
    }

    /// <summary>
    /// Walks the children in sibling order, skipping the placeholder and the item, and picks the
    /// first one whose position minus half its height lies below the pointer; if none does, the
    /// last index is returned.
    /// </summary>
    private int CalculateDropIndex(PointerEventData eventData)
    {
        if (_originalParent == null) return 0;

        // Convert position to local space of content
        var contentRect = _originalParent as RectTransform;
        if (contentRect == null) return 0;

        Vector2 localPoint;
        RectTransformUtility.ScreenPointToLocalPointInRectangle(
            contentRect,
            eventData.position,
            null,
            out localPoint);

        // Find the closest item
        var childCount = _originalParent.childCount;
        for (int i = 0; i < childCount; i++)
        {
            var child = _originalParent.GetChild(i) as RectTransform;
            if (child == null || child == _ghostItem.transform || child == transform) continue;

            if (localPoint.y > child.localPosition.y - (child.rect.height / 2))
            {
                // Children after the placeholder sit one index higher because of it, so their
                // index is reduced: with [A, ghost, B, C] and the pointer matching C at 3, the
                // result is 2.
                return i > _ghostItem.transform.GetSiblingIndex() ? i - 1 : i;
            }
        }

        return childCount - 1;
    }

    private void DestroyGhostItem()
    {
        if (_ghostItem != null)
        {
            Destroy(_ghostItem);
            _ghostItem = null;
        }
    }

    /// <summary>
    /// Stops scrolling and removes the placeholder if the object is destroyed mid-drag.
    /// </summary>
    void OnDestroy()
    {
        StopAutoScroll();
        DestroyGhostItem();
    }
}
}
