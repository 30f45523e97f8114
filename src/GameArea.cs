/*
 * Holds the shared grid state on the server, with score and combo tracking. Clients submit pieces
 * through AddBlockToNetworkServerRpc, which checks bounds and overlaps again, spawns one networked
 * cell per point, colors it on every client and then runs CheckForLines. CheckForLines clears full
 * columns and then full rows, writes the remaining points back to networkBlockPoints, and updates
 * score, combo and their colors in network variables. Each frame, Update copies those variables
 * into the score and combo labels.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using Unity.Netcode;
using UnityEngine;

public class GameArea : NetworkBehaviour
{
    /// <summary>
    /// Axis-aligned rectangle given by its min and max corners; width, height and area are computed
    /// from them on every read.
    /// </summary>
    public struct Quad
    {
        public static readonly Quad zero = new Quad(0f, 0f, 0f, 0f);
        public float minX;
        public float minY;
        public float maxX;
        public float maxY;
        public float width => maxX - minX;
        public float height => maxY - minY;
        public float area => width * height;

        private Quad(float minX, float minY, float maxX, float maxY)
        {
            this.minX = minX;
            this.minY = minY;
            this.maxX = maxX;
            this.maxY = maxY;
        }

        public override string ToString()
        {
            return $"Quad(min:({minX}, {minY}), max:({maxX}, {maxY}), size:({width}, {height}), area:{area})";
        }
    }

    // Public Fields
    public Quad bounds;
    public float scale = 1f;
    public float spacing = 1f;

    // Network Fields
    public NetworkList<Vector3> networkBlockPoints = new();
    /// <summary>
    /// Set to true by the server after each accepted placement, once lines have been checked.
    /// </summary>
    public NetworkVariable<bool> newBlock;
    public NetworkVariable<int> score;

    public Transform placedBlockHolder;
    public GameObject block;
    public TextMeshProUGUI scoreText;
    public TextMeshProUGUI comboText;
    public TextMeshProUGUI comboValueText;
    /// <summary>
    /// CheckForLines removes entries from this list by the same index as from its sorted copy of
    /// the points, so both must hold the same cells in the same order.
    /// </summary>
    public List<GameObject> blocks = new();
    /// <summary>
    /// combo is capped at 10 and scales the score, comboForDisplay counts clearing placements with
    /// no cap, and comboLife counts down placements that clear nothing before both reset.
    /// </summary>
    public NetworkVariable<int> combo;
    public NetworkVariable<int> comboForDisplay;
    public NetworkVariable<int> comboLife;
    public NetworkVariable<int> comboLifeMax;
    public NetworkVariable<Color> comboColor;
    public NetworkVariable<Color> comboValueColor;
    public bool blockPlaced = false;

    public static GameArea Instance { get; private set; } // Singleton Instance

    // Singleton Handling
    public override void OnNetworkSpawn()
    {
        // The first GameArea to spawn becomes Instance; any later one destroys its own object and
        // skips the base setup.
        if (Instance == null)
        {
            Instance = this;
        }
        else if (Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        base.OnNetworkSpawn();
    }

    void Awake()
    {
        // Subscribed in Awake, before network spawn, so every change to the point list reaches
        // UpdatePositions.
        networkBlockPoints.OnListChanged += UpdatePositions;
    }

    private void UpdatePositions(NetworkListEvent<Vector3> eventData)
    {
        // When the object count and point count differ, blocks is rebuilt from every object tagged
        // Network Block; this covers clients, where the server RPC that fills blocks does not run.
        if(blocks.Count != networkBlockPoints.Count)
        {
            blocks.Clear();
            blocks = GameObject.FindGameObjectsWithTag("Network Block").ToList();
        }
    }

    void Start()
    {
        // Scene objects are found by name, so PlacedBlockHolder, Grid, Score, Combo and Combo
        // Value must exist when this starts.
        placedBlockHolder = GameObject.Find("PlacedBlockHolder").transform;
        placedBlockHolder.position = Vector3.zero;
        placedBlockHolder.localScale = new Vector3(scale, scale, scale);
        bounds = GetQuad(GameObject.Find("Grid").GetComponent<LineRenderer>());
        scoreText = GameObject.Find("Score").GetComponent<TextMeshProUGUI>();
        comboText = GameObject.Find("Combo").GetComponent<TextMeshProUGUI>();
        comboValueText = GameObject.Find("Combo Value").GetComponent<TextMeshProUGUI>();
        // Only the host writes this. With 5, a combo survives five placements without a clear, as
        // comboLife steps from 5 to 0, and resets on the sixth.
        if(IsHost) comboLifeMax.Value = 5;
    }

    /// <summary>
    /// RequireOwnership false lets any client call this on the server's instance.
    /// </summary>
    [ServerRpc(RequireOwnership = false)]
    public void AddBlockToNetworkServerRpc(Vector3[] pointsArray, Vector3 offset, Color32 color)
    {
        // A rejected piece changes nothing, and the caller gets no reply.
        if (!IsPlacementValid(pointsArray, offset)) return;

        foreach(Vector3 point in pointsArray)
        {
            networkBlockPoints.Add(point * spacing + offset);
            // Each cell object is placed at the same world position that is stored in
            // networkBlockPoints.
            blocks.Add(Instantiate(block, point * spacing + offset, Quaternion.identity, placedBlockHolder));
            NetworkObject net = blocks[^1].GetComponent<NetworkObject>();
            net.Spawn();
            blocks[^1].transform.SetParent(placedBlockHolder);

            // One client RPC per cell colors it on every client, found by its network object id.
            SetBlockColorClientRpc(net.NetworkObjectId, color);
        }
        blockPlaced = true;
        CheckForLines();
        newBlock.Value = true;
    }

    /// <summary>
    /// Rejects null or empty input, any cell outside bounds widened by 1% of spacing, and any cell
    /// within half a spacing of a placed cell or of an earlier cell of this piece. Distances use
    /// Vector2, so z is ignored; with spacing 1, cells at (0.5,0.5) and (0.7,0.5) are 0.2 apart and
    /// fail.
    /// </summary>
    private bool IsPlacementValid(Vector3[] pointsArray, Vector3 offset)
    {
        if (pointsArray == null || pointsArray.Length == 0) return false;

        float padding = spacing * 0.01f;
        float minDistance = spacing * 0.5f;
        List<Vector3> cells = new List<Vector3>(pointsArray.Length);

        foreach (Vector3 point in pointsArray)
        {
            Vector3 cell = point * spacing + offset;

            bool xValid = cell.x > bounds.minX - padding && cell.x < bounds.maxX + padding;
            bool yValid = cell.y > bounds.minY - padding && cell.y < bounds.maxY + padding;
            if (!xValid || !yValid) return false;

            foreach (Vector3 existing in networkBlockPoints)
            {
                if (Vector2.Distance(existing, cell) < minDistance) return false;
            }
            foreach (Vector3 other in cells)
            {
                if (Vector2.Distance(other, cell) < minDistance) return false;
            }
            cells.Add(cell);
        }
        return true;
    }

    private void Update()
    {
        scoreText.text = $"{score.Value}";
        comboText.text = $"Combo: {comboForDisplay.Value}";
        // Shows combo times 1.1 to one decimal; combo 3 gives 33 / 10, shown as 3.3x.
        comboValueText.text = $"{Mathf.Round(combo.Value * 11f) / 10f}x";

        comboText.color = comboColor.Value;
        comboValueText.color = comboValueColor.Value;
    }

    [ClientRpc]
    private void SetBlockColorClientRpc(ulong networkObjectId, Color32 color)
    {
        NetworkObject netObj = NetworkManager.Singleton.SpawnManager.SpawnedObjects[networkObjectId];
        if (netObj != null)
        {
            netObj.GetComponent<SpriteRenderer>().color = color;
        }
    }

    /// <summary>
    /// Grows the rectangle to cover every LineRenderer position. Because it starts from Quad.zero,
    /// the result always includes the origin: points spanning x from 2 to 6 still give minX 0.
    /// </summary>
    Quad GetQuad(LineRenderer l)
    {
        Quad quad = Quad.zero;
        for (int i = 0; i < l.positionCount; i++)
        {
            Vector3 point = l.GetPosition(i);

            if (point.x < quad.minX) quad.minX = point.x;
            if (point.x > quad.maxX) quad.maxX = point.x;
            if (point.y < quad.minY) quad.minY = point.y;
            if (point.y > quad.maxY) quad.maxY = point.y;
        }
        Debug.Log(quad);
        return quad;
    }

    /// <summary>
    /// Runs only on the server. It works on a copy of networkBlockPoints, marks full columns and
    /// then full rows, destroys the matching objects in blocks, then writes the remaining points
    /// back and scores the placement.
    /// </summary>
    void CheckForLines()
    {
        if (!IsServer) return;
        List<Vector3> tempNetworkBlockPoints = new List<Vector3>();
        int cellCountBefore = 0;

        foreach(Vector3 point in networkBlockPoints)
        {
            tempNetworkBlockPoints.Add(point);
        }

        // Both lists get the same sort keys so that index i names the same cell in each during
        // removal; the final sort, by descending x, puts each column's cells next to each other.
        blocks.Sort((a, b) => a.transform.position.y.CompareTo(b.transform.position.y));
        blocks.Sort((a, b) => b.transform.position.x.CompareTo(a.transform.position.x));
        tempNetworkBlockPoints.Sort((a, b) => a.y.CompareTo(b.y));
        tempNetworkBlockPoints.Sort((a, b) => b.x.CompareTo(a.x));

        int linesCleared = 0;
        int points = 0;
        float lastValue = 0f;
        List<int> removeIndices = new List<int>();
        List<int> runIndices = new List<int>();
        List<Vector3> clearedPoints = new List<Vector3>();

        // Counts runs of consecutive entries with equal x, and when a run reaches bounds.width /
        // spacing cells its indices are marked. With width 8 and spacing 1, the eighth cell of a
        // column marks all eight.
        for (int i = 0; i < tempNetworkBlockPoints.Count; i++)
        {
            if (Mathf.Approximately(tempNetworkBlockPoints[i].x, lastValue))
            {
                points++;
                runIndices.Add(i);
            }
            else
            {
                runIndices.Clear();
                lastValue = tempNetworkBlockPoints[i].x;
                points = 1;
                runIndices.Add(i);
            }

            if (Mathf.Approximately(points, bounds.width / spacing))
            {
                removeIndices.AddRange(runIndices);
                linesCleared++;
            }
        }
        int removed = 0;
        // Indices are collected in ascending order, so each removal shifts later ones down by one;
        // removed corrects for this.
        foreach (int i in removeIndices)
        {
            Destroy(blocks[i - removed]);
            blocks.RemoveAt(i - removed);
            // Column points are kept so that the row pass can count them.
            clearedPoints.Add(tempNetworkBlockPoints[i - removed]);
            tempNetworkBlockPoints.RemoveAt(i - removed);
            removed++;
        }
        removeIndices.Clear();
        runIndices.Clear();
        points = 0;

        // Same pass for equal y. Runs of the same y that reach the grid height, counting the cells
        // that the columns above already cleared, are cleared.
        blocks.Sort((a, b) => b.transform.position.x.CompareTo(a.transform.position.x));
        blocks.Sort((a, b) => a.transform.position.y.CompareTo(b.transform.position.y));
        tempNetworkBlockPoints.Sort((a, b) => b.x.CompareTo(a.x));
        tempNetworkBlockPoints.Sort((a, b) => a.y.CompareTo(b.y));


        for (int i = 0; i < tempNetworkBlockPoints.Count; i++)
        {
            if (Mathf.Approximately(tempNetworkBlockPoints[i].y, lastValue))
            {
                points++;
                runIndices.Add(i);
            }
            else
            {
                runIndices.Clear();
                lastValue = tempNetworkBlockPoints[i].y;
                points = 1;
                runIndices.Add(i);
            }

            // With height 8 and spacing 1, a row with 7 remaining cells plus one cell already
            // cleared at that y in a column adds up to 8 and is marked.
            if (Mathf.Approximately(points + clearedPoints.Count(p => Mathf.Approximately(p.y, lastValue)), bounds.height / spacing))
            {
                removeIndices.AddRange(runIndices);
                linesCleared++;
            }
        }
        removed = 0;
        foreach (int i in removeIndices)
        {
            Destroy(blocks[i - removed]);
            blocks.RemoveAt(i - removed);
            tempNetworkBlockPoints.RemoveAt(i - removed);
            removed++;
        }
        removeIndices.Clear();
        runIndices.Clear();

        // A drop in the cell count means something was cleared.
        cellCountBefore = networkBlockPoints.Count;
        Debug.Log($"{networkBlockPoints.Count - tempNetworkBlockPoints.Count} blocks destroyed");
        // Clearing and re-adding sends the surviving points to clients, and each change fires
        // OnListChanged.
        networkBlockPoints.Clear();
        foreach (Vector3 point in tempNetworkBlockPoints)
        {
            networkBlockPoints.Add(point);
        }

        if(cellCountBefore > networkBlockPoints.Count)
        {
            // combo stops at 10 while comboForDisplay keeps counting.
            if(combo.Value < 10)
            {
                combo.Value++;
            }
            comboForDisplay.Value++;
            comboLife.Value = comboLifeMax.Value;
            // With combo 2 and one line: 2 * 1.1 * 1 * 15 = 33 points, plus the flat 10 added
            // below.
            score.Value += Mathf.RoundToInt((combo.Value * 1.1f) * (Mathf.Pow(linesCleared, 1.125f) * 15f));
        }
        else
        {
            // A placement that clears nothing uses up one life; once none is left, the next such
            // placement resets both combo counters.
            if (comboLife.Value >= 1)
            {
                comboLife.Value--;
            }
            else
            {
                combo.Value = 0;
                comboForDisplay.Value = 0;
            }
        }

        score.Value += 10;
        // Gray when there is no combo, full green right after a clear, otherwise gray blended
        // toward green by 0.2 per remaining life, so comboLife 2 gives 0.4.
        comboColor.Value = combo.Value == 0 ? Color.gray * 1.5f : comboLife.Value == comboLifeMax.Value ? Color.green : Color.Lerp(Color.gray, Color.green, 0.1f * (comboLife.Value * 2));
        // Full yellow at the cap of 10, otherwise yellow scaled by (combo * 1.1 + 4) / 11, so
        // combo 0 gives 4/11 of yellow.
        comboValueColor.Value = combo.Value * 1.1f >= 11f ? Color.yellow : Color.yellow / 11f * (combo.Value * 1.1f + 4f);
    }
}
