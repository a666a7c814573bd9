<%@ Application Inherits="Web.Management.MirageApi.ApiApplication" Language="C#" %>
