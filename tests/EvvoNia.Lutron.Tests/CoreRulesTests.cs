/*
 * Pins down the shared building blocks without a processor or host: the JSON reader and writer,
 * the LEAP message parsers and command builders, the key and certificate helpers, and the project
 * model's JSON round trip. Each test compares exact output, so a change to number format,
 * clamping, key order or escaping fails here first.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using EvvoNia.Lutron.Core;
using Xunit;

namespace EvvoNia.Lutron.Tests
{
    public class CoreRulesTests
    {
        [Fact]
        public void Json_round_trips_nested_values_and_rejects_bad_text()
        {
            const string text = "{\"a\":[1,2.5,-3e2,true,null],\"b\":{\"c\":\"x\\\"y\\n\\u00e9\"}}";
            var root = (Dictionary<string, object>)MiniJson.Parse(text);
            // Every JSON number comes back as a double: 1 as 1.0 and -3e2 as -300.0.
            Assert.Equal(new List<object> { 1.0, 2.5, -300.0, true, null }, root.Arr("a"));
            Assert.Equal("x\"y\né", root.Obj("b").Str("c"));
            Assert.Equal(text.Replace("-3e2", "-300").Replace("\\u00e9", "é"), MiniJson.Serialize(root));

            // A missing value, an unclosed array, trailing text, a cut-off literal and an unclosed
            // string must each throw FormatException.
            foreach (string bad in new[] { "{\"a\":}", "[1,2", "{\"a\":1} x", "tru", "\"open" })
                Assert.Throws<FormatException>(() => MiniJson.Parse(bad));
            // LeapMessage.Parse gives null, not an exception, both for JSON that is not an object
            // and for malformed text.
            Assert.Null(LeapMessage.Parse("[1]"));
            Assert.Null(LeapMessage.Parse("{oops"));
            // Obj and Str pass a null through, so chained lookups on missing data end in null.
            Assert.Null(((Dictionary<string, object>)null).Obj("x").Str("y"));
        }

        [Fact]
        public void Leap_parsers_read_ids_levels_kelvin_and_button_events()
        {
            Assert.Equal("12", LeapProtocol.IdFromHref("/zone/12/status"));
            Assert.Null(LeapProtocol.IdFromHref("/zone/abc"));
            Assert.Equal((ZoneKind.Light, LightType.Cct), LeapProtocol.Classify("WhiteTune"));
            Assert.Equal((ZoneKind.Light, LightType.Relay), LeapProtocol.Classify("Switched"));
            Assert.Equal(ZoneKind.Shade, LeapProtocol.Classify("OpenClose").Value.kind);
            Assert.Null(LeapProtocol.Classify("Fan"));

            // Zone 5 names its zone by a Zone href and its kelvin of 3499.6 must round to 3500;
            // zone 8's switched level On reads as 100; the third status's Level of -1 reads as no
            // level at all.
            var status = LeapMessage.Parse("{\"Header\":{\"MessageBodyType\":\"MultipleZoneStatus\"},\"Body\":{\"ZoneStatuses\":[" +
                "{\"href\":\"/zone/5/status\",\"Zone\":{\"href\":\"/zone/5\"},\"Level\":40,\"ColorTuningStatus\":{\"WhiteTuningLevel\":{\"Kelvin\":3499.6}}}," +
                "{\"href\":\"/zone/8/status\",\"SwitchedLevel\":\"On\"},{\"Zone\":{\"href\":\"/zone/9\"},\"Level\":-1}]}}");
            var zones = new List<ZoneState>(LeapProtocol.ParseZoneStatuses(status));
            Assert.Equal(3, zones.Count);
            Assert.Equal(("5", 40.0, 3500), (zones[0].ZoneId, zones[0].Level.Value, zones[0].Kelvin.Value));
            Assert.Equal(100.0, zones[1].Level);
            Assert.Null(zones[2].Level);

            var press = LeapMessage.Parse("{\"Header\":{\"MessageBodyType\":\"OneButtonStatusEvent\"},\"Body\":{\"ButtonStatus\":" +
                "{\"Button\":{\"href\":\"/button/14\"},\"ButtonEvent\":{\"EventType\":\"Press\"}}}}");
            Assert.Equal(("14", "Press"), LeapProtocol.ParseButtonEvent(press));
            // A message of another body type gives null, not a button event.
            Assert.Null(LeapProtocol.ParseButtonEvent(status));
        }

        [Fact]
        public void Leap_builders_clamp_values_and_format_fades()
        {
            // Fades are whole seconds as hh:mm:ss: 2.5 s rounds up to 00:00:03, and 3725 s is 1 h,
            // 2 min and 5 s.
            Assert.Equal("00:00:03", LeapProtocol.FormatFade(2.5));
            Assert.Equal("01:02:05", LeapProtocol.FormatFade(3725));
            // Out-of-range inputs are expected clamped, not rejected: level 130 to 100, 900 K up
            // to 1400 K, a -2 s fade to 00:00:00 and GoToLevel(-5) to 0.
            Assert.Equal("{\"Command\":{\"CommandType\":\"GoToDimmedLevel\",\"DimmedLevelParameters\":{\"Level\":100,\"FadeTime\":\"00:00:01\"}}}",
                MiniJson.Serialize(LeapProtocol.GoToDimmedLevel(130, 1)));
            Assert.Equal("{\"Command\":{\"CommandType\":\"GoToWhiteTuningLevel\",\"WhiteTuningLevelParameters\":{\"WhiteTuningLevel\":{\"Kelvin\":1400},\"FadeTime\":\"00:00:00\"}}}",
                MiniJson.Serialize(LeapProtocol.GoToWhiteTuningLevel(900, -2)));
            Assert.Equal("{\"Command\":{\"CommandType\":\"GoToLevel\",\"Parameter\":[{\"Type\":\"Level\",\"Value\":0}]}}",
                MiniJson.Serialize(LeapProtocol.GoToLevel(-5)));
        }

        [Fact]
        public void Keys_round_trip_and_csr_and_certificate_pairs_are_checked()
        {
            RSAParameters key = LeapCrypto.GenerateKey();
            string keyPem = LeapCrypto.WritePrivateKey(key);
            Assert.Equal(key.Modulus, LeapCrypto.ReadPrivateKey(keyPem).Modulus);
            // NormalizePem must turn literal backslash-n sequences back into line breaks and give
            // the original PEM exactly.
            Assert.Equal(keyPem, LeapCrypto.NormalizePem(keyPem.Replace("\n", "\\n")));

            var csr = CertificateRequest.LoadSigningRequestPem(LeapCrypto.CreateCsr(key, "driver"), HashAlgorithmName.SHA256);
            Assert.Equal("CN=driver", csr.SubjectName.Name);

            using RSA rsa = LeapCrypto.CreateRsa(key);
            using X509Certificate2 cert = new CertificateRequest("CN=driver", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
            string certPem = cert.ExportCertificatePem();
            // A certificate made from the same key must match it and yield a client certificate
            // that holds the private key; a newly generated key must not match.
            Assert.True(LeapCrypto.KeyMatchesCertificate(certPem, keyPem));
            Assert.True(LeapCrypto.CreateClientCertificate(certPem, keyPem, out _).HasPrivateKey);
            Assert.False(LeapCrypto.KeyMatchesCertificate(certPem, LeapCrypto.WritePrivateKey(LeapCrypto.GenerateKey())));
        }

        [Fact]
        public void Project_round_trips_through_json_and_finds_buttons()
        {
            var project = new LutronProject { ProcessorSerial = "900" };
            project.Zones.Add(new LutronZone { Id = "10", Label = "Sala \"A\"", Kind = ZoneKind.Shade, LightType = LightType.Dimmer, ControlType = "OpenClose" });
            project.Keypads.Add(new LutronKeypad { DeviceId = "12", Label = "Entrada", Buttons = { new LutronButton { Id = "14", Name = "Cena", Number = 1 } } });
            project.VirtualButtons.Add(new LutronVirtualButton { Id = "100", Name = "Noite" });
            project.Links.Add(new ButtonLink { ButtonId = "14", ZoneId = "10", Function = LinkFunction.CloseWhileHeld });

            LutronProject copy = LutronProject.FromJson(project.ToJson());
            Assert.Equal(project.ToJson(), copy.ToJson());
            Assert.Equal(LinkFunction.CloseWhileHeld, copy.Links[0].Function);
            // FindButton returns a pair whose first item is the keypad holding the button; for an
            // unknown button the second item is null.
            Assert.Equal("12", copy.FindButton("14").Item1.DeviceId);
            Assert.Null(copy.FindButton("15").Item2);
            Assert.Null(LutronProject.FromJson(null));
            // One unknown zone Kind rejects the whole project text, just as null text does,
            // instead of skipping that zone.
            Assert.Null(LutronProject.FromJson("{\"Zones\":[{\"Kind\":\"Sofa\"}]}"));
        }
    }
}
