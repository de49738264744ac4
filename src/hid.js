function(container) {
    // Foot pedal $UniqueId$: hands each input report of the known vendors' WebHID devices to the server.
    var vendorIds = [$VendorIDs$];
    var devices = [];
    if (!navigator.hid) {
        console.log('hid $UniqueId$: this browser has no WebHID');
        return;
    }

    async function open(device) {
        if (devices.includes(device) || !vendorIds.includes(device.vendorId))
            return;
        devices.push(device);
        device.addEventListener('inputreport', event => SendCustomDataForElement(container, {
            name: device.productName,
            vendorId: device.vendorId,
            productId: device.productId,
            reportId: event.reportId,
            report: Array.from(new Uint8Array(event.data.buffer, event.data.byteOffset, event.data.byteLength))
        }, false));
        if (!device.opened)
            await device.open();
        console.log('hid $UniqueId$: opened ' + device.productName);
    }

    navigator.hid.getDevices().then(list => list.forEach(open));
    container.addEventListener('click', async () => {
        var list = await navigator.hid.requestDevice({ filters: vendorIds.map(vendorId => ({ vendorId })) });
        list.forEach(open);
    });

    container.OnReferenceLost = () => devices.forEach(device => device.close());
}
