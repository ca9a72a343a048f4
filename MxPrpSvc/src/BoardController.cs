namespace MxPrpSvc
{
    /// <summary>
    /// Runs one IBoardFuction for every board that the card scan found.
    /// </summary>
    public class BoardController
    {
        /// <summary>
        /// Bit mask of the boards that answered the scan: bit i is board i.
        /// </summary>
        public int existModuleCard;

        /// <summary>
        /// Calls BoardMethod for each board from 0 to 9 whose bit is set, in that order.
        /// </summary>
        public void boardControllerFuction(IBoardFuction boardFuction)
        {
            for (int boardIndex = 0; boardIndex <= 9; boardIndex++)
            {
                if ((existModuleCard & (1 << boardIndex)) != 0)
                {
                    boardFuction.BoardMethod(boardIndex);
                }
            }
        }
    }
}
