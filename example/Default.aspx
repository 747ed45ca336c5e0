<%@ Page Language="C#" %>
<%@ Register TagPrefix="WebPartPages" Namespace="SharePointHost" Assembly="SharePointHost" %>
<%@ Register TagPrefix="AE" Namespace="AEClassifiedsWebpart" Assembly="AEClassifiedsWebpart" %>
<!DOCTYPE html>
<html>
<head runat="server"><title>Classifieds</title></head>
<body>
<form id="form1" runat="server">
<WebPartPages:WebPartZone ID="Main" runat="server">
  <AE:AEClassifieds ID="Classifieds" runat="server" Title="Classifieds" ListName="Classifieds"
    Template="Title;Picture;Price;Category;Created;Author;E-Mail;Description/view=Bargains" ViewName="all;Vehicles;Bargains"
    TabLayout="Top" SearchFilter="Title;@Category/button/reset" PageSize="5" ExpireDays="0"
    Options="myitems=1|relist=1" />
  <WebPartPages:QueryStringFilter ID="CategoryFilter" runat="server" QueryStringParameterName="category"
    ConsumerParameterName="Filter Value {4}" ConsumerID="Classifieds" />
</WebPartPages:WebPartZone>
</form>
</body>
</html>
