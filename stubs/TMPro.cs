// Stand-in for TextMeshPro (TMPro), not TextMeshPro: the UI text holds its text and colour, and the example
// draws them.
using UnityEngine;

namespace TMPro
{
    public class TextMeshProUGUI : Component
    {
        public string text;
        public Color color;
    }
}
