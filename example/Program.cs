// Example host: does what the scene, the prefabs and the engine would do in Unity. It builds the scene,
// starts the game as host, then runs a frame for each pointer line read from standard input and draws
// the scene as text.
using System;
using System.Linq;
using System.Text;
using TMPro;
using Unity.Netcode;
using Unity.Netcode.Components;
using UnityEngine;

public static class Program
{
    // Each palette colour of Player's as a letter: upper case, lower case for the half-transparent ghost.
    const string Letters = "ROYGCM";
    static readonly string[] Texts = { "Score", "Combo", "Combo Value" };

    // What the scene and the prefabs hold; the tests start the game through this too.
    public static void Setup()
    {
        Engine.Clear();
        // 800x800 pixels over 20x20 units: 40 pixels a unit, pixel (400, 400) at the origin.
        new GameObject("Main Camera").AddComponent<Camera>().orthographicSize = 10f;
        new GameObject("Grid").AddComponent<LineRenderer>().SetPositions(new[]
        {
            new Vector3(-4f, -4f), new Vector3(4f, -4f), new Vector3(4f, 4f), new Vector3(-4f, 4f), new Vector3(-4f, -4f)
        });
        new GameObject("PlacedBlockHolder");
        foreach (string text in Texts) new GameObject(text).AddComponent<TextMeshProUGUI>();

        GameObject networkCell = Engine.Prefab("Network Block");
        networkCell.tag = "Network Block";
        networkCell.AddComponent<SpriteRenderer>();
        networkCell.AddComponent<NetworkObject>();
        GameObject pieceCell = Engine.Prefab("Cell");
        pieceCell.AddComponent<SpriteRenderer>();
        pieceCell.AddComponent<BoxCollider2D>();
        GameObject piece = Engine.Prefab("Piece");
        piece.AddComponent<Block>().block = pieceCell;
        GameObject player = Engine.Prefab("Player");
        player.AddComponent<Player>().block = piece;
        player.AddComponent<NetworkObject>();
        player.AddComponent<ClientNetworkTransform>();

        GameObject gameArea = new GameObject("GameArea");
        gameArea.AddComponent<GameArea>().block = networkCell;
        gameArea.AddComponent<NetworkObject>();
        new GameObject("NetworkManager").AddComponent<NetworkManager>().PlayerPrefab = player;
        NetworkManager.Singleton.StartHost();
    }

    public static void Main(string[] args)
    {
        bool touch = args.Contains("--touch");
        Setup();
        Engine.RunFrame();
        Draw();
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length != 3 || !new[] { "down", "move", "up" }.Contains(words[0])
                || !float.TryParse(words[1], out float x) || !float.TryParse(words[2], out float y))
            {
                Console.Error.WriteLine($"skipped '{line}': expected down, move or up, then X Y in screen pixels");
                continue;
            }
            // move keeps the button as it is.
            Engine.SetPointer(new Vector3(x, y), words[0] == "down" || words[0] == "move" && Input.GetMouseButton(0), touch);
            // One more frame with the pointer as it is, as the engine goes on between two pointer events: the
            // texts show what the frame before changed.
            Engine.RunFrame();
            Engine.RunFrame();
            Draw();
        }
    }

    // The middle of the camera's view, from (-6, -9) to (6, 7), two characters a unit each way: each
    // character shows the topmost sprite whose cell holds that point, or '.' for an empty grid cell.
    static void Draw()
    {
        Color[] colors = UnityEngine.Object.FindObjectsOfType<Player>()[0].colors;
        SpriteRenderer[] sprites = UnityEngine.Object.FindObjectsOfType<SpriteRenderer>().OrderBy(s => s.sortingOrder).ThenBy(s => s.color.a).ToArray();
        for (float y = 6.75f; y > -9f; y -= 0.5f)
        {
            StringBuilder line = new StringBuilder();
            for (float x = -5.75f; x < 6f; x += 0.5f)
            {
                SpriteRenderer sprite = sprites.LastOrDefault(s =>
                    Math.Abs(s.transform.position.x - x) < s.transform.lossyScale.x / 2f && Math.Abs(s.transform.position.y - y) < s.transform.lossyScale.y / 2f);
                int index = sprite == null ? -1 : Array.FindIndex(colors, c => (Color32)c == (Color32)(sprite.color with { a = 1f }));
                char letter = sprite == null ? (Math.Abs(x) < 4f && Math.Abs(y) < 4f ? '.' : ' ') : index < 0 ? '#' : Letters[index];
                line.Append(sprite != null && sprite.color.a < 1f ? char.ToLower(letter) : letter);
            }
            Console.WriteLine(line.ToString().TrimEnd());
        }
        Console.WriteLine(string.Join(" | ", Texts.Select(text => GameObject.Find(text).GetComponent<TextMeshProUGUI>().text)));
    }
}
