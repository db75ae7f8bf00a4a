// Stand-in for TextMeshPro's input field (TMPro.TMP_InputField): the text typed into the terminal.
namespace TMPro
{
    public class TMP_InputField
    {
        public string text = "";
    }
}
