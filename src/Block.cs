/*
 * Lets a player drag a multi-cell piece onto a shared grid and submit it to the server. Start
 * builds one child sprite per entry in points, then clones the whole piece into a half-transparent
 * ghost that has no colliders. Each frame, Update starts a drag when the linked player's pointer
 * is down over one of this piece's cells, keeps the piece under the pointer, and snaps the ghost
 * to the grid wherever no placed cell is in the way. On release, a snapped spot inside the game
 * area is sent to GameArea's server RPC and the piece is destroyed; otherwise it returns to its
 * spawn point at 0.75 scale.
 */
using System.Collections.Generic;
using UnityEngine;

public class Block : MonoBehaviour
{
    public GameArea gArea;
    public float scale = 1f;
    public float spacing = 1f;
    public Color color;
    public bool dragging = false;
    public GameObject block;
    public List<Vector3> points;
    public Vector3 middlePoint;
    public Vector3 spawnPoint;
    public Player linkedPlayer;

    private Camera mainCamera;
    private GameObject ghostBlock;
    private readonly float ghostAlpha = 0.5f;
    private Vector2 lastTouchPos; // Track touch input

    void Start()
    {
        // Bounds and placed cells are read from this shared instance, which GameArea sets in
        // OnNetworkSpawn, so it must have spawned before a Block starts.
        gArea = GameArea.Instance;
        mainCamera = Camera.main; // Get the main camera
        if (linkedPlayer != null)
        {
            transform.SetParent(linkedPlayer.transform); // Set parent to the linked player
        }
        // Children are spawned before the ghost is made because the ghost is a clone of this
        // object and gets its cells from it.
        SpawnChildBlocks();
        CreateGhostBlock();
    }

    void SpawnChildBlocks()
    {
        foreach (Vector3 point in points)
        {
            GameObject child = Instantiate(block, transform);
            if (child != null)
            {
                child.transform.SetParent(this.transform);
                // Each cell sits at its shape point times spacing in local space; with spacing
                // 0.5, point (2,1,0) lands at local (1,0.5,0).
                child.transform.localPosition = point * spacing;
                child.transform.localScale = new Vector3(scale, scale, scale);

                SpriteRenderer sr = child.GetComponent<SpriteRenderer>();
                if (sr != null)
                {
                    sr.color = color;
                }
            }
        }
    }

    void CreateGhostBlock()
    {
        // The ghost is a separate, unparented clone placed at the piece's current position with no
        // rotation.
        ghostBlock = Instantiate(gameObject, transform.position, Quaternion.identity);
        // The clone's own Block is removed so the ghost carries no drag logic.
        Destroy(ghostBlock.GetComponent<Block>());

        SpriteRenderer[] sprites = ghostBlock.GetComponentsInChildren<SpriteRenderer>();

        foreach (SpriteRenderer child in sprites)
        {
            Color color = child.color;
            color.a = ghostAlpha;
            child.color = color;

            // Ghost cells lose their colliders so Physics2D.OverlapPoint in CheckMouseDown cannot
            // find them.
            Destroy(child.gameObject.GetComponent<Collider2D>());
        }
    }

    /// <summary>
    /// A drag starts only when the pointer's world position overlaps a collider whose parent is
    /// this piece, so pressing on another piece's cell or on empty space does nothing.
    /// </summary>
    void CheckMouseDown()
    {
        Vector3 mousePos;

        // Check for touch input
        if (Input.touchCount > 0)
        {
            Touch touch = Input.GetTouch(0);
            mousePos = mainCamera.ScreenToWorldPoint(touch.position);
            lastTouchPos = touch.position;
        }
        else
        {
            // Fallback to mouse input for non-touch platforms
            mousePos = mainCamera.ScreenToWorldPoint(linkedPlayer.mousePos);
        }

        mousePos.z = 0f;
        Collider2D hit = Physics2D.OverlapPoint(mousePos);

        if (hit != null && hit.transform.parent == transform)
        {
            dragging = true;
            // Restores full size, since MouseUp shrinks a piece that it sends back to its spawn
            // point to 0.75.
            transform.localScale = Vector3.one;
            foreach (SpriteRenderer child in transform.GetComponentsInChildren<SpriteRenderer>())
            {
                // Sorting order 1 draws the dragged cells above cells left at order 0.
                child.sortingOrder = 1;
            }
        }
    }

    void Update()
    {
        // A press starts a drag only when none is running, and a drag ends once the linked player
        // no longer reports moving.
        if (linkedPlayer.mouseDown && !dragging)
        {
            CheckMouseDown();
        }
        else if (!linkedPlayer.moving && dragging)
        {
            MouseUp();
        }

        if (dragging)
        {
            UpdateGhostPosition();

            // Handle dragging with touch or mouse input
            Vector3 touchOrMousePos;
            if (Input.touchCount > 0)
            {
                Touch touch = Input.GetTouch(0);
                touchOrMousePos = mainCamera.ScreenToWorldPoint(touch.position);
                lastTouchPos = touch.position;
            }
            else
            {
                touchOrMousePos = mainCamera.ScreenToWorldPoint(linkedPlayer.mousePos);
            }

            touchOrMousePos.y += 2f; // Adjust for some offset
            touchOrMousePos.z = 0f;

            // The piece is shifted by middlePoint times half the spacing; with middlePoint (2,2,0)
            // and spacing 1 its origin sits 1 unit left of and below the offset pointer.
            transform.position = touchOrMousePos - middlePoint * (spacing / 2);
        }
    }

    /// <summary>
    /// Returns whether the snapped spot is free of placed cells; the ghost moves only when it is,
    /// so on false it stays at its last free spot.
    /// </summary>
    bool UpdateGhostPosition()
    {
        // Undoes the 0.75 scale that MouseUp gives the ghost on a failed drop.
        ghostBlock.transform.localScale = Vector3.one;

        Vector3 mousePos;

        // Handle touch or mouse input
        if (Input.touchCount > 0)
        {
            Touch touch = Input.GetTouch(0);
            mousePos = mainCamera.ScreenToWorldPoint(touch.position);
            lastTouchPos = touch.position;
        }
        else
        {
            mousePos = mainCamera.ScreenToWorldPoint(linkedPlayer.mousePos);
        }

        mousePos.y += 2f; // Adjust for some offset
        mousePos.z = 0f;

        // Snaps to cell centres at half-spacing offsets: spacing 1, middlePoint.x 1 and pointer x
        // 3.2 give round(3.2 - 0.5 - 0.5) = 2, plus 0.5, so 2.5.
        float snappedX = Mathf.Round((mousePos.x - middlePoint.x * (spacing / 2) - (spacing / 2)) / spacing) * spacing + spacing / 2;
        float snappedY = Mathf.Round((mousePos.y - middlePoint.y * (spacing / 2) - (spacing / 2)) / spacing) * spacing + spacing / 2;

        Vector3 ghostPos = new Vector3(snappedX, snappedY, transform.position.z);

        bool isPosValid = true;
        foreach (Vector3 point in points)
        {
            // A spot is rejected when any cell, at its shape point times spacing plus the snapped
            // origin, matches a point already in networkBlockPoints.
            if (gArea.networkBlockPoints.Contains(point * spacing + ghostPos))
            {
                isPosValid = false;
                break;
            }
        }

        if (isPosValid) ghostBlock.transform.position = ghostPos;
        return isPosValid;
    }


    void MouseUp()
    {
        dragging = false;

        // Dropped cells go back to the default sorting order.
        foreach (SpriteRenderer child in transform.GetComponentsInChildren<SpriteRenderer>())
        {
            child.sortingOrder = 0;
        }

        // The ghost is moved to the spot under the pointer at release before InGameArea reads it.
        if (UpdateGhostPosition() && InGameArea())
        {
            UpdateGhostPosition();
            transform.position = ghostBlock.transform.position;

            // Spawn new block for the player
            linkedPlayer.SpawnBlock(linkedPlayer.NewBlockVectors(), spawnPoint);

            // Unity's Color to Color32 conversion rounds each channel.
            Color32 convertedColor = color;

            // localPosition is relative to linkedPlayer when Start parented the piece to it; the
            // server checks bounds and overlaps again before placing anything.
            gArea.AddBlockToNetworkServerRpc(points.ToArray(), transform.localPosition, convertedColor);
            // Destroying the piece runs OnDestroy, which removes its ghost.
            Destroy(gameObject);
        }
        else
        {
            // A rejected drop puts piece and ghost back at the spawn point, offset by middlePoint
            // as during a drag, at 0.75 scale.
            transform.localScale = Vector3.one * 0.75f;
            ghostBlock.transform.localScale = Vector3.one * 0.75f;
            transform.position = spawnPoint - middlePoint * (spacing / 2);
            ghostBlock.transform.position = transform.position;
        }
    }

    void OnDestroy()
    {
        if (ghostBlock != null)
        {
            Destroy(ghostBlock);
        }
    }

    /// <summary>
    /// Checks each cell at the ghost's current position against the game area bounds, widened by 1%
    /// of spacing so cells exactly on an edge pass; with spacing 1 and minX -4, x must be above
    /// -4.01.
    /// </summary>
    bool InGameArea()
    {
        Vector3 ghostPos = ghostBlock.transform.position;
        foreach (Vector3 point in points)
        {
            Vector3 offset = point * spacing + ghostPos;
            float padding = spacing * 0.01f;

            bool xValid = offset.x > gArea.bounds.minX - padding && offset.x < gArea.bounds.maxX + padding;
            bool yValid = offset.y > gArea.bounds.minY - padding && offset.y < gArea.bounds.maxY + padding;

            if (!xValid || !yValid)
            {
                return false;
            }
        }
        return true;
    }
}
