/*
 * Checks the car, maker, track and corner catalogs, first as loaded from their embedded data and
 * then as parsed from small CSV texts. It also checks the small rule helpers for game modes, tyre
 * codes, session lap numbering and rolling-start laps. Each test builds its inputs inline and
 * reads the results back only through the public lookups, so no state is shared between tests.
 */
using Lorvodor.Core.Cars;
using Lorvodor.Core.Recording;
using Lorvodor.Core.Storage;
using Lorvodor.Core.Tracks;

namespace Lorvodor.Tests;

public sealed class CatalogTests
{
    // Job 22: the shipped catalogs load and answer their lookups.
    [Fact]
    public void EmbeddedCatalogsLoadAndAnswer()
    {
        var cars = CarCatalog.CreateWithEmbeddedData();
        Assert.Equal(("GR86 RZ '21", "Toyota", "Coupe"), (cars.GetName(3412), cars.GetMakerName(3412), cars.GetBody(3412)));
        Assert.Equal(4265, cars.GetDimensions(3412)!.LengthMm);
        // An unknown car code answers null rather than throwing.
        Assert.Null(cars.GetName(1));
        Assert.Equal("Tsukuba Circuit", TrackCatalog.CreateWithEmbeddedData().Get(63)!.Circuit);
        // Get accepts a null course id and answers null for it.
        Assert.Null(TrackCatalog.CreateWithEmbeddedData().Get(null));
        // Six corners are expected for course 63 once the pit-straight entry is filtered out.
        Assert.True(CornerCatalog.CreateWithEmbeddedData().Get(63).Count(c => !c.PitStraight) == 6);
        // An unknown course gives an empty corner list, not null.
        Assert.Empty(CornerCatalog.CreateWithEmbeddedData().Get(1));
    }

    [Fact]
    public void CarParserReadsColumnsByNameAndDimensionsOnlyWhenComplete()
    {
        // The header's column order differs from the fields the parser fills, so columns must be
        // found by name. The second row has an empty body and no height, and a blank line trails
        // the text.
        var cars = KnownCarLoader.Parse(new StringReader(
            "Body,ShortName,ID,Maker,LengthMm,WidthMm,HeightMm,WheelbaseMm\n" +
            "Sedan,Uno,1,7,4000,1700,1400,0\n" +
            ",Dos,2,7,4000,1700,,2500\n\n"));
        // The row's length, width and height fill the first three fields, and the other four are
        // expected null even though the row gives a wheelbase of 0.
        Assert.Equal(new CarDimensions(4000, 1700, 1400, null, null, null, null), cars[0].Dimensions);
        Assert.Equal(("Sedan", (string?)null), (cars[0].Body, cars[1].Body));
        // With its height missing, the second row gets no dimensions at all, although its
        // wheelbase is given.
        Assert.Null(cars[1].Dimensions);
        // A header lacking the columns the parser needs throws KeyNotFoundException rather than
        // yielding rows.
        Assert.Throws<KeyNotFoundException>(() => KnownCarLoader.Parse(new StringReader("ID,Maker\n1,2")));
        // The maker name is trimmed of its spaces, and here too the columns are read by name, not
        // by position.
        Assert.Equal(new KnownMaker(7, "Mazda", 3), Assert.Single(KnownMakerLoader.Parse(new StringReader("Country,ID,Name\n3,7, Mazda "))));
        // Only maker 8 is supplied while the cars name maker 7, so the maker lookup comes back
        // null while the car's own name still resolves.
        var catalog = new CarCatalog(cars, [new KnownMaker(8, "Otro", 1)]);
        Assert.Equal(("Uno", (string?)null), (catalog.GetName(1), catalog.GetMakerName(1)));
        // The same car twice means a duplicate id, and the constructor refuses it.
        Assert.Throws<ArgumentException>(() => new CarCatalog([cars[0], cars[0]], []));
    }

    [Fact]
    public void TrackAndCornerParsers()
    {
        var track = Assert.Single(TrackCatalog.Parse(new StringReader(
            "COURSE_ID,REGION,CIRCUIT,LAYOUT,REVERSE,OVAL,LENGTH_M,CORNERS,SURFACE\n9,europe,Monza,Full,1,0,5793,11,tarmac")));
        // The 1 and 0 in REVERSE and OVAL become true and false.
        Assert.Equal(new GameTrack(9, "europe", "Monza", "Full", true, false, 5793, 11, "tarmac"), track);
        // The second corner's name contains a comma and is still expected whole, so the last
        // column takes the rest of the line.
        var corners = CornerCatalog.Parse(new StringReader("COURSE_ID,NUMBER,DIRECTION,AT,NAME\n9,0,,0,Recta\n9,1,R,0.1,Variante, del Rettifilo\n9,2,L,,Sin posición"));
        Assert.Equal(new TrackCorner("1", "Variante, del Rettifilo", "R", 0.1), corners.Get(9)[1]);
        // The row with no direction at position 0 is flagged as the pit straight.
        Assert.True(corners.Get(9)[0].PitStraight);
        Assert.False(corners.Get(9)[1].PitStraight);
        // An empty AT column gives a null position.
        Assert.Null(corners.Get(9)[2].At);
    }

    [Fact]
    public void ModesTyresAndLapRules()
    {
        // Normalize trims the input and fixes its case. A known phrase maps to its constant only
        // on an exact match, so the same phrase with a suffix comes back unchanged, unknown names
        // pass through, and blank input gives null.
        Assert.Equal("Sport", GameModes.Normalize(" sport "));
        Assert.Equal(GameModes.Race, GameModes.Normalize("Carrera (16 autos)"));
        Assert.Equal("Carrera (16 autos) extra", GameModes.Normalize("Carrera (16 autos) extra"));
        Assert.Equal(GameModes.TimeTrial, GameModes.Normalize("contrarreloj"));
        Assert.Equal("Drift", GameModes.Normalize("Drift"));
        Assert.Null(GameModes.Normalize("  "));
        // Suggest answers time trial for 0 and 1 and race for 16.
        Assert.Equal((GameModes.TimeTrial, GameModes.TimeTrial, GameModes.Race), (GameModes.Suggest(0), GameModes.Suggest(1), GameModes.Suggest(16)));

        Assert.Equal(12, TyreCompounds.Codes.Count);
        Assert.Equal("Carrera medios", TyreCompounds.Names["RM"]);

        // With no pair given, the game's lap number passes through unchanged.
        Assert.Equal(4, LapNumbering.SessionLapNumber(null, 4));
        // With the pair (3, 5), game lap 6 maps to 8, and both 2 and 3 map to 6.
        Assert.Equal(8, LapNumbering.SessionLapNumber((3, 5), 6));
        Assert.Equal(6, LapNumbering.SessionLapNumber((3, 5), 2));
        Assert.Equal(6, LapNumbering.SessionLapNumber((3, 5), 3));

        // Only lap 1 qualifies, and the fourth value must pass 30: 30.1 does and exactly 30 does
        // not, lap 2 fails even at 500, and an empty frame list never qualifies.
        Assert.True(RollingStartLap.Is(1, 0, 0, 30.1, 0));
        Assert.False(RollingStartLap.Is(1, 0, 0, 30, 0));
        Assert.False(RollingStartLap.Is(2, 0, 0, 500, 0));
        Assert.False(RollingStartLap.Is(1, new List<FrameRecord>()));
    }
}
