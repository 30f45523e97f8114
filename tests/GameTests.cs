using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// The engine stand-in's state is static: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class GameTests
{
    /// <summary>
    /// The centre of the grid's bottom-left cell: the grid spans -4 to 4, so cells are unit squares
    /// centred on half units, and Place puts point (0, 0) at (-3.5, -3.5) and (7, 0) at (3.5,
    /// -3.5).
    /// </summary>
    static readonly Vector3 BottomLeftCell = new Vector3(-3.5f, -3.5f);
    /// <summary>
    /// Kept as Color32 so that colour checks compare bytes and not floats.
    /// </summary>
    static readonly Color32 White = new Color32(255, 255, 255, 255);

    // Each test starts the game in a new scene, as the example does.
    public GameTests()
    {
        Program.Setup();
        // This first frame runs every Start, and Player.Start fills the tray with one piece for
        // each spawn point.
        Engine.RunFrame();
    }

    static GameArea Area => GameArea.Instance;
    static Block[] Tray() => Object.FindObjectsOfType<Block>();
    static SpriteRenderer[] PlacedCells() => GameObject.Find("PlacedBlockHolder").GetComponentsInChildren<SpriteRenderer>();
    static TextMeshProUGUI Text(string name) => GameObject.Find(name).GetComponent<TextMeshProUGUI>();
    /// <summary>
    /// Reads Block's non-public ghostBlock field by reflection.
    /// </summary>
    static GameObject Ghost(Block piece) => (GameObject)typeof(Block).GetField("ghostBlock", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(piece);
    /// <summary>
    /// Orders cells by x, then y, so that two sets of cells compare equal whatever order they were
    /// added in.
    /// </summary>
    static IEnumerable<Vector3> Sorted(IEnumerable<Vector3> cells) => cells.OrderBy(c => c.x).ThenBy(c => c.y);

    // The pointer at a world point, through the example's camera: 40 pixels a unit, pixel (400, 400) at the origin.
    static void Frame(Vector3 world, bool pressed, bool touch = false)
    {
        // For example, world (1, -2) gives pixel (440, 320), which the camera's orthographic size
        // of 10 over 800 pixels maps back to (1, -2).
        Engine.SetPointer(world * 40f + new Vector3(400f, 400f), pressed, touch);
        Engine.RunFrame();
    }

    // Where the pointer goes for the piece's ghost to snap to the cell centred at target: the piece rides two
    // units above the pointer.
    static Vector3 PointerFor(Block piece, Vector3 target) => target + piece.middlePoint * 0.5f - new Vector3(0f, 2f);

    static void Drag(Block piece, bool touch, Vector3 move, Vector3 release)
    {
        // Three frames: a press over the piece's first cell, a move with the button held, then a
        // release.
        Frame(piece.GetComponentsInChildren<SpriteRenderer>()[0].transform.position, true, touch);
        Frame(move, true, touch);
        Frame(release, false, touch);
    }

    /// <summary>
    /// Sends the points in white straight to the server, offset so that point (0, 0) lands on the
    /// bottom-left cell.
    /// </summary>
    static void Place(IEnumerable<Vector3> points) => Area.AddBlockToNetworkServerRpc(points.ToArray(), BottomLeftCell, White);

    [Fact]
    public void StartBuildsTheBoardAndFillsTheTray()
    {
        Assert.Same(GameObject.Find("GameArea").GetComponent<GameArea>(), GameArea.Instance);
        Assert.Equal((-4f, -4f, 4f, 4f), (Area.bounds.minX, Area.bounds.minY, Area.bounds.maxX, Area.bounds.maxY));
        // FindObjectsOfType lists objects in the order they were made, so the pieces come in
        // spawnPoints order.
        Assert.Equal(Object.FindObjectsOfType<Player>()[0].spawnPoints, Tray().Select(piece => piece.spawnPoint));
        foreach (Block piece in Tray())
        {
            Assert.Equal(Vector3.one * 0.75f, piece.transform.localScale);
            // One sprite for each point of the piece's shape.
            Assert.Equal(piece.points.Count, piece.GetComponentsInChildren<SpriteRenderer>().Length);
        }
        Assert.Equal(new[] { "0", "Combo: 0", "0x" }, new[] { "Score", "Combo", "Combo Value" }.Select(name => Text(name).text));
    }

    [Fact]
    public void PressPicksUpOnePieceAndItsGhostSnapsUnderTheDrag()
    {
        // The piece in the middle slot, at (0, -7).
        Block piece = Tray()[1];
        Frame(piece.GetComponentsInChildren<SpriteRenderer>()[0].transform.position, true);

        Assert.Equal(new[] { piece }, Tray().Where(p => p.dragging));
        // The picked-up piece grows from its tray scale of 0.75 to full size, and its cells draw
        // above the others.
        Assert.Equal(Vector3.one, piece.transform.localScale);
        Assert.All(piece.GetComponentsInChildren<SpriteRenderer>(), cell => Assert.Equal(1, cell.sortingOrder));

        // The extra (0.25, -0.25) is less than half a cell, so the ghost still snaps to (-0.5,
        // 0.5) while the piece follows the pointer exactly.
        Vector3 pointer = PointerFor(piece, new Vector3(-0.5f, 0.5f)) + new Vector3(0.25f, -0.25f);
        Frame(pointer, true);
        Assert.Equal(pointer + new Vector3(0f, 2f) - piece.middlePoint * 0.5f, piece.transform.position);
        Assert.Equal(new Vector3(-0.5f, 0.5f), Ghost(piece).transform.position);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void ReleaseOverFreeCellsPlacesThePiece(bool touch)
    {
        Block piece = Tray()[0];
        // A channel of 0.5 must come back as the same byte.
        piece.color = new Color(1f, 0.5f, 0f);
        Vector3 target = new Vector3(-0.5f, -0.5f);
        // The move and the release happen at the same pointer, so the drop lands where the ghost
        // shows.
        Drag(piece, touch, PointerFor(piece, target), PointerFor(piece, target));
        // One more frame lets the score text catch up with the drop.
        Engine.RunFrame();

        Assert.Equal(Sorted(piece.points.Select(point => point + target)), Sorted(Area.networkBlockPoints));
        Assert.Equal(piece.points.Count, PlacedCells().Length);
        Assert.All(PlacedCells(), cell => Assert.Equal((Color32)piece.color, (Color32)cell.color));
        Assert.Equal("10", Text("Score").text);
        // True because the placed piece is destroyed, and a destroyed Object compares equal to
        // null.
        Assert.True(piece == null);
        Assert.Equal(3, Tray().Length);
        // spawnPoint is a plain field, so it can still be read after the piece is destroyed; a new
        // piece fills the freed slot.
        Assert.Contains(Tray(), p => p.spawnPoint == piece.spawnPoint);
    }

    [Fact]
    public void ReleaseOffTheGridOrOverPlacedCellsPutsThePieceBack()
    {
        // A 4x4 block in the grid's top left quarter.
        Area.AddBlockToNetworkServerRpc(Enumerable.Range(0, 16).Select(i => new Vector3(i % 4, i / 4)).ToArray(), new Vector3(-3.5f, 0.5f), White);
        Block piece = Tray()[0];
        // inGrid targets the free lower-right part of the grid, and overPlaced targets the
        // bottom-left cell of the 4x4 block.
        Vector3 inGrid = PointerFor(piece, new Vector3(1.5f, -2.5f)), offGrid = new Vector3(6f, -2f), overPlaced = PointerFor(piece, new Vector3(-3.5f, 0.5f));

        // The three cases: never over the grid, over the grid but released off it, and released
        // over placed cells.
        foreach ((Vector3 move, Vector3 release) in new[] { (offGrid, offGrid), (inGrid, offGrid), (overPlaced, overPlaced) })
        {
            Drag(piece, false, move, release);
            Assert.False(piece.dragging);
            Assert.Equal(Vector3.one * 0.75f, piece.transform.localScale);
            // This matches SpawnBlock's spawnPoint - middlePoint * spacing / 2, with a spacing of
            // 1.
            Assert.Equal(piece.spawnPoint - piece.middlePoint * 0.5f, piece.transform.position);
            Assert.Equal(16, Area.networkBlockPoints.Count);
        }
    }

    [Fact]
    public void ServerRefusesCellsOutOfBoundsOverPlacedOnesOrDoubled()
    {
        Vector3[] oneCell = { Vector3.zero };
        // The first cell is accepted and scores 10.
        Area.AddBlockToNetworkServerRpc(oneCell, new Vector3(0.5f, 0.5f), White);

        // The three cases: (4.5, 0.5) lies past the grid's edge at 4, (0.5, 0.5) is already taken,
        // and a piece that holds the same point twice.
        foreach ((Vector3[] points, Vector3 offset) in new[] { (oneCell, new Vector3(4.5f, 0.5f)), (oneCell, new Vector3(0.5f, 0.5f)), (new[] { Vector3.zero, Vector3.zero }, new Vector3(2.5f, 2.5f)) })
        {
            Area.AddBlockToNetworkServerRpc(points, offset, White);
            Assert.Equal(new[] { new Vector3(0.5f, 0.5f) }, Area.networkBlockPoints);
            Assert.Single(PlacedCells());
            Assert.Equal(10, Area.score.Value);
        }
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void CompletedRowOrColumnIsClearedAndScored(bool row)
    {
        // Seven cells of the bottom row (or left column) and one next to it, then the eighth.
        Vector3 Cell(int along, int across) => row ? new Vector3(along, across) : new Vector3(across, along);
        // Eight cells, but no full line yet, so this placement scores only the 10.
        Place(Enumerable.Range(0, 7).Select(i => Cell(i, 0)).Append(Cell(0, 1)));
        // This eighth cell completes the line, so the whole line clears and only Cell(0, 1) is
        // left.
        Place(new[] { Cell(7, 0) });

        Assert.Equal(new[] { Cell(0, 1) + BottomLeftCell }, Area.networkBlockPoints);
        Assert.Equal(Cell(0, 1) + BottomLeftCell, Assert.Single(PlacedCells()).transform.position);
        // 10, then 10 + round(1.1 x 15) = 10 + 16: Unity's rounding takes halves to the even number.
        Assert.Equal(36, Area.score.Value);
    }

    [Fact]
    public void RowAndColumnCompletedThroughOneCellAreBothCleared()
    {
        // Seven cells along the bottom row and seven up the left column, which leaves the corner
        // (0, 0) empty.
        Place(Enumerable.Range(1, 7).SelectMany(i => new[] { new Vector3(i, 0f), new Vector3(0f, i) }));
        // The corner completes both lines at once, so all 15 cells clear.
        Place(new[] { Vector3.zero });

        Assert.Empty(Area.networkBlockPoints);
        Assert.Empty(PlacedCells());
        // 10, then 10 + round(1.1 x 2^1.125 x 15) = 10 + 36 for two lines.
        Assert.Equal(56, Area.score.Value);
    }

    [Fact]
    public void ClearStartsACombo_FiveMissesSpendItsLife_TheSixthResetsIt()
    {
        // A full bottom row placed in one move clears at once and starts a combo of 1.
        Place(Enumerable.Range(0, 8).Select(i => new Vector3(i, 0f)));
        Engine.RunFrame();
        Assert.Equal(("Combo: 1", "1.1x"), (Text("Combo").text, Text("Combo Value").text));
        Assert.Equal(Color.green, Text("Combo").color);

        // Five single cells in the third row complete no line, and the combo holds.
        for (int i = 0; i < 5; i++) Place(new[] { new Vector3(i, 2f) });
        Engine.RunFrame();
        Assert.Equal("Combo: 1", Text("Combo").text);

        // The sixth placement in a row that clears no line resets the combo to 0.
        Place(new[] { new Vector3(5f, 2f) });
        Engine.RunFrame();
        Assert.Equal(("Combo: 0", "0x"), (Text("Combo").text, Text("Combo Value").text));
    }
}
