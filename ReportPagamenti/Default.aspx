<%@ Page Language="C#" AutoEventWireup="true" Inherits="ReportPagamenti.Default" %>
<!DOCTYPE html>
<html>
<head>
    <meta charset="utf-8" />
    <title>Report pagamenti</title>
</head>
<body>
    <h1>Report pagamenti</h1>
    <p>Ultimo aggiornamento: <span id="dataInvio">in attesa del servizio...</span></p>
    <table id="pagamenti" border="1">
        <thead>
            <tr><th>Id</th><th>Data</th><th>Venditore</th><th>Acquirente</th><th>Carta di credito</th><th>Importo</th></tr>
        </thead>
        <tbody></tbody>
    </table>
    <script>
        // Il servizio invia {DataInvio, Info:[...]} all'apertura e dopo ogni nuovo pagamento.
        var ws = new WebSocket("ws://" + location.hostname + ":1800");
        ws.onmessage = function (evento) {
            var invio = JSON.parse(evento.data);
            var corpo = document.createElement("tbody");
            document.getElementById("dataInvio").textContent = invio.DataInvio;
            (invio.Info || []).forEach(function (p) {
                var riga = corpo.insertRow();
                [p.Id, p.Data, p.NomeVenditore + " (id: " + p.IdVenditore + ")", p.NomeAcquirente,
                    p.NumeroCarta + " (tipo: " + p.TipoCarta + ")", p.ImportoValuta].forEach(function (valore) {
                    riga.insertCell().textContent = valore;
                });
            });
            var tabella = document.getElementById("pagamenti");
            tabella.replaceChild(corpo, tabella.tBodies[0]);
        };
    </script>
</body>
</html>
