namespace Silver.Configuration;

// A group or button of the index page.
public class IndexButton
{
}
