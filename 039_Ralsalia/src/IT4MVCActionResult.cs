[System.CodeDom.Compiler.GeneratedCode("T4MVC", "2.0")]
public interface IT4MVCActionResult
{
    string Action { get; set; }
    string Controller { get; set; }
    System.Web.Routing.RouteValueDictionary RouteValueDictionary { get; set; }

}
