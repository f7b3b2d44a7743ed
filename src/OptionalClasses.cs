using UnityEngine;

namespace ValheimReforged
{
    /// Saved state of the optional classes: a pending offer (class id and day) and an
    /// accepted class (class id and when it was accepted).
    public class OptOffer
    {
        public string Id; public int Day;
    }

    public class OptActive
    {
        public string Id; public int Accepted;
    }

}
