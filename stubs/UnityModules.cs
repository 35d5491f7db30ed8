// Stand-in for the Unity modules beside the engine that the plug-in calls: UnityEvent, the UI graphic, TextMeshPro's text
// and the allocator of Unity.Collections.

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent<T0>
    {
        UnityAction<T0> calls;

        public void AddListener(UnityAction<T0> call) => calls += call;

        public void Invoke(T0 arg0) => calls?.Invoke(arg0);
    }
}

namespace UnityEngine.UI
{
    public class MaskableGraphic : MonoBehaviour { }
}

namespace TMPro
{
    public class TextMeshProUGUI : UnityEngine.UI.MaskableGraphic
    {
        public string text = "";
    }
}

namespace Unity.Collections
{
    public enum Allocator { Temp }
}
