/*
 * Reply sent to the caller after a view, print or save request.
 */
namespace CrystalViewer.Model
{
    public class ResultModel
    {
        public bool Success { get; set; }

        public string ErrorMessage { get;set;}

        public string Data { get; set; }
    }
}
