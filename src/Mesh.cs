namespace OceanSaver
{
    // handles and counts of an uploaded mesh
    internal class Mesh
    {
        /// <summary>
        /// OpenGL object handles for the vertex array and buffers.
        /// </summary>
        public uint Vao, Vbo, Ibo;
        public int Verts;
        public float Norm;
        public Mesh() { }
    }
}
