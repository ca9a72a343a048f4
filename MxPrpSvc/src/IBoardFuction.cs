namespace MxPrpSvc
{
    /// <summary>
    /// One method run for each board by BoardController.
    /// </summary>
    public interface IBoardFuction
    {
        void BoardMethod(int boardIndex);
    }
}
