namespace IsolineEditing
{
    /// <summary>
    /// A deformer that the mesh view drives while the user drags the handle: MouseDown on press,
    /// then Move, Deform and Update per step, then MouseUp on release.
    /// </summary>
    public interface Deformer
    {
        void Deform();
        void Update();
        void Display();
        void Move();
        void MouseDown();
        void MouseUp();
    }
}
