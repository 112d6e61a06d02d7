<%@ Application Inherits="NimbusWS.Global" Language="C#" %>
