namespace Silver.Models;

// The body of a request to the HTML-to-PDF web service (POST /pdf/convert).
public class HtmlToPdfRequest
{
    public string HtmlString { get; set; }
}
