<%@ Application Language="C#" Inherits="Web.Management.MvcApplication" %>
