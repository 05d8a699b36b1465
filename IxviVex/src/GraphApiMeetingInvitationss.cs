namespace IxviVex
{
    public partial class GraphAPI
    {
    }
}
