<%@ WebService Language="C#" Class="NimbusWS.NimbusWS" %>
