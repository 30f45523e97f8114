using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;

public class Player : NetworkBehaviour
{
    public GameObject block;
    public bool mouseDown = false;
    public bool moving = false;
    public Vector3 mousePos;
    // Tray slots below the grid; a failed drop puts a piece back in its slot.
    public List<Vector3> spawnPoints = new() { new Vector3(-3f, -7f, 0f), new Vector3(0f, -7f, 0f), new Vector3(3f, -7f, 0f) };
    public Color[] colors = { Color.red, new Color(1f, 0.5f, 0f), Color.yellow, Color.green, Color.cyan, Color.magenta };

    // Cells at whole-number offsets from (0,0): one cell, lines of two and three both ways, the 2x2 square
    // and a small L.
    private readonly Vector3[][] shapes =
    {
        new[] { new Vector3(0f, 0f) },
        new[] { new Vector3(0f, 0f), new Vector3(1f, 0f) },
        new[] { new Vector3(0f, 0f), new Vector3(0f, 1f) },
        new[] { new Vector3(0f, 0f), new Vector3(1f, 0f), new Vector3(2f, 0f) },
        new[] { new Vector3(0f, 0f), new Vector3(0f, 1f), new Vector3(0f, 2f) },
        new[] { new Vector3(0f, 0f), new Vector3(1f, 0f), new Vector3(0f, 1f), new Vector3(1f, 1f) },
        new[] { new Vector3(0f, 0f), new Vector3(1f, 0f), new Vector3(0f, 1f) },
    };

    void Start()
    {
        if (!IsOwner) return;
        foreach (Vector3 spawnPoint in spawnPoints)
        {
            SpawnBlock(NewBlockVectors(), spawnPoint);
        }
    }

    void Update()
    {
        // Block reads the owner's pointer from these fields.
        if (!IsOwner) return;
        mousePos = Input.mousePosition;
        mouseDown = Input.GetMouseButtonDown(0);
        moving = Input.GetMouseButton(0);
    }

    public List<Vector3> NewBlockVectors()
    {
        return new List<Vector3>(shapes[Random.Range(0, shapes.Length)]);
    }

    public void SpawnBlock(List<Vector3> points, Vector3 spawnPoint)
    {
        Block newBlock = Instantiate(block, transform).GetComponent<Block>();
        newBlock.points = points;
        newBlock.spawnPoint = spawnPoint;
        newBlock.color = colors[Random.Range(0, colors.Length)];
        newBlock.linkedPlayer = this;
        // The largest x and y of the cells, so that middlePoint * spacing / 2 is the piece's centre.
        newBlock.middlePoint = new Vector3(points.Max(p => p.x), points.Max(p => p.y), 0f);

        // Waits in its tray slot at 0.75 scale, where MouseUp puts it back after a failed drop.
        newBlock.transform.localScale = Vector3.one * 0.75f;
        newBlock.transform.position = spawnPoint - newBlock.middlePoint * (newBlock.spacing / 2);
    }
}
