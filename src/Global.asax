<%@ Application Inherits="AspIdentityWeb1.MvcApplication" Language="C#" %>
